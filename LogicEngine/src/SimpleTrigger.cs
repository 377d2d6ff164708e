using System;
using System.Runtime.Serialization;
using Logic;

namespace Logic
{
    public enum BitState { High, Low, DontCare };
    [Serializable]
    public class SimpleTrigger : ISerializable 
    {
        public int TriggerDepth{
            get { return triggerDepth; }
        }
        /// <summary>
        /// Creates a new, cleared trigger.
        /// </summary>
        public SimpleTrigger()
        {
            //Default to a trigger with every bit set to don't care.
            this.definitionValues = new int[triggerDepth];
            this.definitionDontCares = new int[triggerDepth];
            ClearTrigger();
            ResetState();
        }

        // This constructor is needed for the serialization and deserialization of this class
        public SimpleTrigger(SerializationInfo info, StreamingContext context)
        {
            this.definitionValues = (int[])info.GetValue("definitionValues", typeof(int[]));
            this.definitionDontCares = (int[])info.GetValue("definitionDontCares", typeof(int[]));
            // Only the definition is saved; a restored trigger always starts its sequence from
            // step 0.
            this.ResetState();
        }

        // This method is needed for the serialization of this class
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("definitionValues", this.definitionValues);
            info.AddValue("definitionDontCares", this.definitionDontCares);
        }
        /// <summary>
        /// Resets this trigger to its initial state, restarting the sequence.
        /// </summary>
        public void ResetState()
        {
            currentTriggerDepth = 0;
        }
        /// <summary>
        /// Takes in a new int value to determine whether it
        /// matches the next value in the expected sequence.
        /// </summary>
        public bool DoesIntSatisfyTrigger(int nextInt)
        {
            // Once the full depth has matched, further words are refused until ResetState is
            // called.
            if (currentTriggerDepth == triggerDepth)
            {
                throw new Exception("The trigger has already returned true and must be reset to continue.");
            }

            if (currentTriggerDepth == 0)
            {
                // One word may satisfy several consecutive steps, so keep advancing while it
                // matches; a word matching all eight steps fires at once.
                while (Match(currentTriggerDepth, nextInt))
                {
                    currentTriggerDepth++;

                    if (currentTriggerDepth == triggerDepth)
                    {
                        return true;
                    }
                }
            }
            else
            {
                if (Match(currentTriggerDepth, nextInt))
                {
                    currentTriggerDepth++;

                    if (currentTriggerDepth == triggerDepth)
                    {
                        return true;
                    }

                    // After advancing, the same word is also tested against the following steps,
                    // as at depth 0.
                    while (Match(currentTriggerDepth, nextInt))
                    {
                        currentTriggerDepth++;

                        if (currentTriggerDepth == triggerDepth)
                        {
                            return true;
                        }
                    }
                }
                else
                {
                    // A word that fails the next step but still matches the step just passed holds
                    // the sequence in place, so a level held over several samples does not break
                    // the run.
                    if (!Match(currentTriggerDepth - 1, nextInt))
                    {
                        // Otherwise the run is abandoned and the same word is tried again as a
                        // possible first step. This recurses at most once, because at depth 0 the
                        // other branch is taken.
                        this.currentTriggerDepth = 0;
                        return DoesIntSatisfyTrigger(nextInt);
                    }
                    return false;
                }
            }
            return false;
        }
        /// <summary>
        /// Gets the state of the trigger at a
        /// particular bit and depth.
        /// </summary>
        public BitState GetBitState(int bit, int depth)
        {
            if (bit > 31)
            {
                throw new Exception("The provided bit value is unexpected");
            }

            if (depth >= triggerDepth)
            {
                throw new Exception("The provided depth is unexpected");
            }

            // For bit 31 the mask is the sign bit, so the mask is negative; the bitwise tests
            // still work.
            int bitMask = 1 << bit;

            if ((definitionDontCares[depth] & bitMask) != 0)
            {
                return BitState.DontCare;
            }

            if ((definitionValues[depth] & bitMask) != 0)
            {
                return BitState.High;
            }

            return BitState.Low;
        }
        /// <summary>
        /// Sets the state of the trigger at a
        /// particular bit and depth.
        /// </summary>
        public void SetBitState(BitState newState, int bit, int depth)
        {
            if (bit > 31)
            {
                throw new Exception("The provided bit value is unexpected");
            }

            if (depth >= triggerDepth)
            {
                throw new Exception("The provided depth is unexpected");
            }

            int bitMask = 1 << bit;

            switch (newState)
            {
                case(BitState.DontCare):
                    // The value bit is left as it was; it is ignored while the don't-care bit is
                    // set.
                    definitionDontCares[depth] |= bitMask;
                    break;
                case(BitState.High):
                    definitionDontCares[depth] &= ~bitMask;
                    definitionValues[depth] |= bitMask;
                    break;
                case (BitState.Low):
                    definitionDontCares[depth] &= ~bitMask;
                    definitionValues[depth] &= ~bitMask;
                    break;
            }
        }

        ~SimpleTrigger()
        {
        }
        /// <summary>
        /// Clears all values in the trigger to their
        /// default (don't care) setting.
        /// </summary>
        private void ClearTrigger()
        {
            for (int i = 0; i < triggerDepth;i++)
            {
                definitionValues[i] = 0;
                // -1 sets all 32 bits, making every bit of every step don't care.
                definitionDontCares[i] = -1;
            }
        }
        /// <summary>
        /// Sees if the provided integer matches the trigger at
        /// the current depth.
        /// </summary>
        private bool Match(int depth, int intToTest)
        {
            int mismatchedBits;
            // XOR leaves a 1 wherever the word differs from the expected value; masking out the
            // don't-care bits leaves only differences that count. Example: value 1010, word 1000,
            // don't-cares 0010 gives 0010, masked to 0, so it matches.
            mismatchedBits = definitionValues[depth] ^ intToTest;
            mismatchedBits &= ~(definitionDontCares[depth]);

            if (mismatchedBits == 0)
            {
                return true;
            }
            return false;
        }

        int currentTriggerDepth;

        int[] definitionValues;
        int[] definitionDontCares;

        /// <summary>
        /// Every step array holds exactly this many words, one 32-bit word per step.
        /// </summary>
        const int triggerDepth = 8;
    }
}
