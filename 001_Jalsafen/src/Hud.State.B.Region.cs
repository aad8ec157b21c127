using System.Globalization;
using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Number formats of the two languages, so counts group as "1,234" or "1.234".
        /// </summary>
        static readonly CultureInfo regionHudEnglishCulture = CultureInfo.GetCultureInfo("en-US");
        static readonly CultureInfo regionHudPortugueseCulture = CultureInfo.GetCultureInfo("pt-BR");
    }
}
