/*
 * Shared helpers for the gate screens: validating a name or email, generating a random hero name,
 * a fixed colour palette, and switching gate steps.
 */
using System.Text.RegularExpressions;
using UnityEngine;

namespace Jalsafen
{
    public partial class Hud
    {
        /// <summary>An account name: 3-16 letters, numbers or _, as the sign-up hint says.</summary>
        static readonly Regex NameRx = new Regex(@"\A[A-Za-z0-9_]{3,16}\z", RegexOptions.CultureInvariant);
        /// <summary>An email address: one @, a local part and a dotted domain, no spaces.</summary>
        static readonly Regex MailRx = new Regex(@"\A[^@\s]+@[^@\s]+\.[^@\s]+\z", RegexOptions.CultureInvariant);

        /// <summary>
        /// Null counts as empty, which fails the three-character minimum.
        /// </summary>
        private static bool IsName(string v)
        {
            return NameRx.IsMatch(v ?? "");
        }

        private static bool IsMail(string v)
        {
            // Null or over 254 characters is rejected before the pattern is tried.
            return v != null && v.Length <= 254 && MailRx.IsMatch(v);
        }

        private static string RandomName()
        {
            // One part from nameA and one from nameB. With a 40% chance, "_" and a number from 1
            // to 98 are appended, since the integer Range excludes its upper bound.
            return nameA[UnityEngine.Random.Range(0, nameA.Length)]
                + nameB[UnityEngine.Random.Range(0, nameB.Length)]
                + (UnityEngine.Random.value < 0.4f ? "_" + UnityEngine.Random.Range(1, 99) : "");
        }

        private static Color GDim
        {
            get { return Art.Hex("9d94b5"); }
        }

        private static Color GGold
        {
            get { return Art.Hex("ffd34a"); }
        }

        private static Color GMint
        {
            get { return Art.Hex("8affc0"); }
        }

        private static Color GRed
        {
            get { return Art.Hex("ff7a6a"); }
        }

        private static Color GCyan
        {
            get { return Art.Hex("6ff3ff"); }
        }

        /// <summary>
        /// Switching steps clears the message, Online.Status and lastAutoCode, and sets gateFocus
        /// so the new step focuses its input on its next draw.
        /// </summary>
        private void GateGo(int s)
        {
            gateStep = s;
            gateFocus = true;
            gateMsg = "";
            gateMsgBad = false;
            Online.Status = "";
            lastAutoCode = "";
        }

        /// <summary>
        /// Null becomes empty, and a bad message also starts the card shake that DrawLogin then
        /// decays.
        /// </summary>
        private void GateSay(string m, bool bad)
        {
            gateMsg = m ?? "";
            gateMsgBad = bad;
            if (bad)
            {
                gateShake = 1f;
            }
        }
    }
}
