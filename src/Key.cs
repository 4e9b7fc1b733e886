/*
 * Holds a mutable record of an integer row, a float value and a KeyType, settable through the
 * constructor or the read-write properties.
 */
using System;

namespace Lorvetro
{
    public class Key
    {
        int row;
        float val;
        KeyType type;
        public Key(int r, float v, KeyType t)
        {
            row=r;val=v;type=t;
        }
        /// <summary>
        /// Gives the same state as Key(0, 0, KeyType.KeyStep).
        /// </summary>
        public Key()
        {
            row=0;val=0;type=KeyType.KeyStep;
        }
        /// <summary>
        /// Nested inside Key, so outside code names it Key.KeyType.
        /// </summary>
        public enum KeyType
        {
            KeyStep,
            KeyLinear,
            KeySmooth,
            KeyRamp
        }

        public int Row
        {
            get { return row; }
            set { row=value; }
        }
        public float Value
        {
            get { return val; }
            set { val=value; }
        }
        public KeyType Type
        {
            get { return type; }
            set { type=value; }
        }
    }
}
