/*
 * Holds one named track of keys kept sorted by row, and gives its value at fractional rows. The
 * binary search in sync_find_key keeps the order when keys are set. sync_get_val takes the key at
 * or before the row and moves toward the next key according to that key's type. load_data and
 * save_data store a count followed by one record per key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Lorvetro
{
    public class Track
    {
        public string name;

        /// <summary>
        /// Must stay sorted by ascending Row, with at most one key per row, because the binary
        /// search depends on it.
        /// </summary>
        public List<Key> keys; 

        public Track(string n)
        {
            name = n;
            keys = new List<Key>();
        }


        public int num_keys
        {
            get { return keys.Count; }
        }


        #region static

        private static float key_linear( Key[] k, double row)
        {
            // t is the fraction of the way from the first key to the second. For example, keys at
            // rows 10 and 20 give t = 0.25 at row 12.5.
            double t = (row - k[0].Row)/ (k[1].Row- k[0].Row);
            return (float)(k[0].Value + (k[1].Value- k[0].Value)*t);
        }

        private static float key_smooth(Key[] k, double row)
        {
            double t = (row - k[0].Row) / (k[1].Row - k[0].Row);
            // Smoothstep, which eases in and out: t = 0.25 becomes 0.15625.
            t = t*t*(3.0-2.0*t);
            return (float)(k[0].Value + (k[1].Value - k[0].Value) * t);
        }

        private static float key_ramp( Key[] k, double row)
        {
            double t = (row - k[0].Row) / (k[1].Row - k[0].Row);
            // Squaring makes the change start slowly and speed up; t = 0.5 becomes 0.25.
            t = Math.Pow(t, 2.0);
            return (float)(k[0].Value + (k[1].Value - k[0].Value) * t);
        }
        #endregion

        #region private methods

        /// <summary>
        /// Get the index of the previous or similar row.
        /// </summary>
        /// <param name="row"></param>
        /// <returns></returns>
        private int key_idx_floor(int row)
        {
            // A miss gives -insertPoint-1, so -idx-2 is the last key before the row. With keys at
            // rows 0 and 10, row 5 gives -2, which becomes 0. A row before the first key gives -1.
            int idx = sync_find_key(row);
            if (idx < 0)
                idx = -idx - 2;
            return idx;
        }

        /// <summary>
        /// Binary search. Thanks SYNC!
        /// </summary>
        /// <param name="row"></param>
        /// <returns></returns>
        private int sync_find_key(int row)
        {
            // On an exact match this returns the index. Otherwise it returns -lo-1, where lo is
            // the insertion point, so the result is always negative.
            int lo = 0, hi = num_keys;
            while (lo < hi)
            {
                int mi = (lo + hi) / 2;
                if (keys[mi].Row < row)
                    lo = mi + 1;
                else if (keys[mi].Row > row)
                    hi = mi;
                else
                    return mi;
            }
            return -lo - 1;
        }
        #endregion

        #region public methods
        /// <summary>
        /// Add in key k
        /// </summary>
        /// <param name="k"></param>
        public void sync_set_key(Key k)
        {
            // let's not recompute this three times
            int idx = sync_find_key(k.Row);
            // Turns a miss into the insertion point that keeps the list sorted.
            if (idx < 0)
                idx = -idx - 1;
            // collision
            try
            {
                // An exact match replaces the existing key. Past the end, ElementAt throws, the
                // catch ignores it, and the insert below adds the key to the end.
                if (keys.ElementAt(idx).Row == k.Row)
                {
                    keys[idx] = k;
                    return;
                }
            }
            catch (Exception)
            {
            }
            keys.Insert(idx, k);
        }

        public float sync_get_val(double row)
        {
            if (num_keys < 1) return 0.0f;

            int idx;
            // The search uses the whole row, but the interpolation below uses the fractional row.
            int irow = (int)Math.Floor(row);

            idx = key_idx_floor(irow);

            // Rows before the first key return its value, and rows at or after the last key return
            // the last key's value.
            if (idx < 0)
                return keys[0].Value;
            if (idx > num_keys - 2)
                return keys[num_keys - 1].Value;

            switch (keys[idx].Type)
            {
                case Key.KeyType.KeyStep:
                    return keys[idx].Value;
                case Key.KeyType.KeyLinear:
                    // Passes the key at idx and the one after it; the checks above ensure both
                    // exist.
                    return key_linear(keys.Skip(idx).Take(2).ToArray(), row);
                case Key.KeyType.KeySmooth:
                    return key_smooth(keys.Skip(idx).Take(2).ToArray(), row);
                case Key.KeyType.KeyRamp:
                    return key_ramp(keys.Skip(idx).Take(2).ToArray(), row);
                default:
                    // A type value that matches no known kind gives zero.
                    return 0;
            }
        }

        public void sync_del_key(int pos)
        {
            int idx;
            idx = sync_find_key(pos);
            keys.RemoveAt(idx);
        }


        public int load_data(string fileName)
        {
            FileStream file = File.OpenRead(fileName);
            if (!file.CanRead)
                return 1;
            // Replaces the previous keys, and takes the keys in file order without sorting them
            // again.
            keys = new List<Key>();
            // Closing the reader closes the file too, also when a short file makes a read throw.
            using (BinaryReader fileReader = new BinaryReader(file))
            {
                int nKeys = fileReader.ReadInt32();
                for (int i = 0; i < nKeys; i++)
                {
                    int newRow = fileReader.ReadInt32();
                    float newVal = fileReader.ReadSingle();
                    Key.KeyType newType = (Key.KeyType)fileReader.ReadByte();
                    keys.Add(new Key(newRow, newVal, newType));
                }
            }
            return 0;
        }

        public int save_data(string fileName)
        {
            FileStream file = File.OpenWrite(fileName);
            if (!file.CanWrite)
                return 1;
            BinaryWriter fileWriter = new BinaryWriter(file);
            // Writes the count, then each key's row, value and type byte, in the order load_data
            // reads them.
            fileWriter.Write(num_keys);

            foreach (Key k in keys)
            {
                fileWriter.Write(k.Row);
                fileWriter.Write(k.Value);
                fileWriter.Write((byte)k.Type);
            }
            fileWriter.Close();
            return 0;
        }
 

        #endregion
    }
}
