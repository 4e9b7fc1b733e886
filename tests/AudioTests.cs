/*
 * Tests the Audio clock on a temporary 1024-byte file from Music: a row that is set reads back,
 * and rows advance while playing and hold while paused.
 */
using System.IO;
using System.Threading;
using Lorvetro;
using Xunit;

namespace Lorvetro.Tests
{
    public class AudioTests
    {
        internal static Audio Music()
        {
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, new byte[1024]);
            return new Audio(file);
        }

        [Fact]
        public void ARowSetIsTheRowRead()
        {
            Audio a = Music();
            a.bass_set_row(52);
            Assert.Equal(52.0, a.bass_get_row(), 2);
            // Row 52 reads as 3.0 seconds, about 17.3 rows a second, so the 300 ms of play below
            // gives near 5 rows, inside the asserted 4 to 40.
            Assert.Equal(3.0f, a.bass_get_time(), 2);
        }

        [Fact]
        public void RowsAdvanceWhilePlayingAndHoldWhilePaused()
        {
            Audio a = Music();
            Assert.True(a.Play());
            Thread.Sleep(300);
            a.pause();
            double row = a.bass_get_row();
            Assert.False(a.IsPlaying);
            Assert.InRange(row, 4.0, 40.0);
            Thread.Sleep(100);
            Assert.Equal(row, a.bass_get_row());
            a.pause(false);
            Assert.True(a.IsPlaying);
            a.stop();
        }
    }
}
