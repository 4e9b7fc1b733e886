/*
 * Checks tracks on their own: how the value between keys follows the earlier key's type, holding
 * outside the keys, ordered insert, replace and delete, a save and load round trip, and track
 * indexing in Sync.
 */
using System.IO;
using System.Linq;
using Lorvetro;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lorvetro.Tests
{
    public class TrackTests
    {
        static Track TwoKeys(Key.KeyType type)
        {
            Track t = new Track("t");
            t.sync_set_key(new Key(0, 0.0f, type));
            t.sync_set_key(new Key(10, 10.0f, Key.KeyType.KeyStep));
            return t;
        }

        [Theory]
        [InlineData(Key.KeyType.KeyStep, 0.0f)]
        [InlineData(Key.KeyType.KeyLinear, 2.5f)]
        [InlineData(Key.KeyType.KeySmooth, 1.5625f)]
        [InlineData(Key.KeyType.KeyRamp, 0.625f)]
        public void ValueBetweenTwoKeysFollowsTheFirstKeysType(Key.KeyType type, float expected)
        {
            // Row 2.5 is t = 0.25 between rows 0 and 10: step holds 0, linear gives 10 x 0.25 =
            // 2.5, smooth gives 10 x t squared x (3 - 2t) = 1.5625, and ramp gives 10 x t squared
            // = 0.625.
            Assert.Equal(expected, TwoKeys(type).sync_get_val(2.5), 4);
        }

        [Fact]
        public void ValueIsHeldBeforeTheFirstAndFromTheLastKey()
        {
            Track t = new Track("t");
            Assert.Equal(0.0f, t.sync_get_val(3));
            t.sync_set_key(new Key(10, 3.0f, Key.KeyType.KeyLinear));
            t.sync_set_key(new Key(20, 7.0f, Key.KeyType.KeyLinear));
            Assert.Equal(3.0f, t.sync_get_val(5));
            Assert.Equal(7.0f, t.sync_get_val(20));
            Assert.Equal(7.0f, t.sync_get_val(25.5));
        }

        [Fact]
        public void SetKeyKeepsRowsInOrderAndReplacesARow_DeleteRemovesIt()
        {
            Track t = new Track("t");
            foreach (int row in new[] { 20, 10, 30 })
                t.sync_set_key(new Key(row, row, Key.KeyType.KeyStep));
            t.sync_set_key(new Key(10, 99.0f, Key.KeyType.KeyStep));

            Assert.Equal(new[] { 10, 20, 30 }, t.keys.Select(k => k.Row));
            // Row 15 falls on the step key at row 10, now 99.
            Assert.Equal(99.0f, t.sync_get_val(15));

            t.sync_del_key(20);
            Assert.Equal(new[] { 10, 30 }, t.keys.Select(k => k.Row));
            // With row 20 gone, row 25 follows the step key at 10 and still reads 99.
            Assert.Equal(99.0f, t.sync_get_val(25));
        }

        [Fact]
        public void SavedKeysLoadBackTheSame()
        {
            Track t = new Track("t");
            t.sync_set_key(new Key(4, 1.5f, Key.KeyType.KeyRamp));
            t.sync_set_key(new Key(9, -2.0f, Key.KeyType.KeySmooth));
            string file = Path.GetTempFileName();
            t.save_data(file);

            Track back = new Track("t");
            Assert.Equal(0, back.load_data(file));
            File.Delete(file);

            // Anonymous types compare by member values, so this checks each key's row, value and
            // type in order.
            Assert.Equal(t.keys.Select(k => new { k.Row, k.Value, k.Type }), back.keys.Select(k => new { k.Row, k.Value, k.Type }));
        }

        [Fact]
        public void CreateTrackWithATakenNameGivesTheFirstTracksIndex()
        {
            Sync s = new Sync();
            Assert.Equal(0, s.CreateTrack("a"));
            Assert.Equal(1, s.CreateTrack("b"));
            Assert.Equal(0, s.CreateTrack("a"));
            // Three tracks are counted though the second "a" returned 0, so the repeat still adds
            // an entry.
            Assert.Equal(3, s.TrackCount);
            Assert.Equal(1, s.FindTrack("b"));
            Assert.Equal(-1, s.FindTrack("c"));
        }
    }
}
