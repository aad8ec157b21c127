namespace Jalsafen
{
    // Pure, engine-free decision logic for the mythic perks. Every rule that can be
    // unit-tested without Unity lives here as a total function over explicit inputs
    // (time, darkness, positions, counts).
    public static class ElyMythicMath
    {
        // Whether the sun face shows. With the rule on, night hides it unless a
        // placed light is present; otherwise it follows the darkness level.
        public static bool SunFace(bool elysium, bool ruleOn, bool nightHere, bool placedLight, float darkness)
        {
            if (elysium)
            {
                // Elysium: the face shows unless the rule is on and it is night here; a placed
                // light overrides even that.
                return !(ruleOn && nightHere) || placedLight;
            }
            return darkness < 0.5f;
        }
        // Damage taken multiplies by 1 + bonus while strictly below the threshold.
        public static float LowLifeMul(float hpFrac, float below, float bonus)
        {
            return hpFrac < below ? 1f + bonus : 1f;
        }

        // Branding stack. `expired` drops the stored number to zero before the
        // add. Result clamps at the cap from above and at zero from below.
        public static int AddBrand(int brands, bool expired, int add, int cap)
        {
            // A negative add can lower the stack; the clamp below keeps it within 0..cap.
            int b = (expired ? 0 : brands) + add;
            return b > cap ? cap : (b < 0 ? 0 : b);
        }

        public static float PillarDamage(float attack, float coef, int brands)
        {
            // A negative brand count gives zero damage rather than a negative value.
            return attack * coef * (brands < 0 ? 0 : brands);
        }

        public static float PillarHeal(int hits, float perHit, float cap)
        {
            // For example, 4 hits at 2.5 against a cap of 8 gives 8. A negative perHit yields 0.
            float h = hits * perHit;
            return h > cap ? cap : (h < 0f ? 0f : h);
        }

        // Rolling-window message budget: the first slot whose stamp has aged past
        // the window takes the call and restamps. At most `cap` slots are used.
        public static bool TakeSlot(float[] ring, float now, float window, int cap)
        {
            // Only the first min(cap, ring.Length) slots are scanned, and the first aged slot
            // found is restamped.
            int n = cap < ring.Length ? cap : ring.Length;
            for (int i = 0; i < n; i++)
            {
                if (now - ring[i] >= window)
                {
                    ring[i] = now;
                    return true;
                }
            }
            return false;
        }

        // Per-second heal budget: returns how much of the wanted heal to deliver
        // given what is left in this second's budget. The window rolls over after
        // one second. Never returns a negative amount.
        public static float HealCapped(ref float spent, ref float windowStart,
                                       float now, float want, float cap)
        {
            if (now - windowStart >= 1f)
            {
                windowStart = now;
                spent = 0f;
            }
            float room = cap - spent;
            // For example, with cap 10, spent 7 and want 5, room is 3, so 3 is given and spent
            // becomes 10.
            float give = want > room ? room : want;
            // If spent exceeds cap, for instance after the cap was lowered, room is negative and
            // nothing is given.
            if (give < 0f)
            {
                give = 0f;
            }
            spent += give;
            return give;
        }

        // Flame cycle. Elapsed time turns over at the period; a remainder longer
        // than a period resets to zero. Out of combat the clock holds still.
        // True on the frame a flip is due.
        public static bool LanternFlip(ref float swingT, float dt, bool inCombat, float period)
        {
            // A non-positive period never flips, and this also keeps the subtraction below from
            // looping on bad input.
            if (!inCombat || period <= 0f)
            {
                return false;
            }
            swingT += dt;
            if (swingT < period)
            {
                return false;
            }
            // Only one flip is reported per call. With period 1, swingT 0.8 and dt 0.5, the sum is
            // 1.3, leaving 0.3. With a dt of 3.5, the remainder 2.5 is over a period, so it resets
            // to 0.
            swingT -= period;
            if (swingT > period)
            {
                swingT = 0f;
            }
            return true;
        }

        // Feather stack climbs by one while active, restarts at one otherwise,
        // capped at `cap`.
        public static int FeatherStacks(int stacks, bool active, int cap)
        {
            // For example, with cap 5 and stacks 5 while active, next is 6, which clamps to 5.
            // When inactive it is always 1, unless cap is below 1.
            int next = (active ? stacks : 0) + 1;
            return next > cap ? cap : next;
        }

        public static float FeatherMul(int stacks, float per)
        {
            // negative stack counts count as zero
            return 1f + (stacks < 0 ? 0 : stacks) * per;
        }

        public static bool Still(float movedSq, float tolSq)
        {
            // Squared distances are compared, so the caller must square both inputs.
            return movedSq <= tolSq;
        }

        // True when the offset lies inside a lane of the given length and half
        // width, running from the origin along the direction.
        public static bool InLane(float dx, float dz, float dirX, float dirZ, float length, float halfWidth)
        {
            // along and side are true distances only if (dirX, dirZ) has unit length.
            float along = dx * dirX + dz * dirZ;
            if (along < 0f || along > length)
            {
                return false;
            }
            // This is the offset projected on the direction rotated by 90 degrees; comparing
            // squares makes either side count.
            float side = dx * -dirZ + dz * dirX;
            return side * side <= halfWidth * halfWidth;
        }

        // Removes the night damage multiplier from an amount when it is above one.
        public static float UndoNightBonus(float amount, float nightDmg)
        {
            // For example, 30 with nightDmg 1.5 gives 20. Multipliers of 1 or less leave the
            // amount unchanged, which also avoids dividing by zero.
            return nightDmg > 1f ? amount / nightDmg : amount;
        }

        public static bool GateIsDay(bool sunFaceAtCast)
        {
            return !sunFaceAtCast;
        }

        // Carried lantern radius, clamped to [0, 3.5].
        public static float CarriedRadius(float r)
        {
            return r > 3.5f ? 3.5f : (r < 0f ? 0f : r);
        }
    }
}
