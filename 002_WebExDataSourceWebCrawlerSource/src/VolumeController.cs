using System.Runtime.InteropServices;

namespace WebEx.DataSource.WebCrawlerSource
{
    public class VolumeController
    {
        /// <remarks>Gets the volume</remarks>
        /// <param name="h">Handle</param>
        /// <param name="dwVolume">Passed by reference. It is the current volume.</param>
        /// <see cref="http://msdn.microsoft.com/en-us/library/dd743874%28VS.85%29.aspx"/>
        [DllImport("winmm.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int waveOutGetVolume(System.IntPtr h, out uint dwVolume);
        /// <remarks>Sets the volume</remarks>
        /// <param name="h">Handle</param>
        /// <param name="dwVolume">Passed by value. It is the new volume.</param>
        /// <see cref="http://msdn.microsoft.com/en-us/library/dd743838%28VS.85%29.aspx"/>
        [DllImport("winmm.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int waveOutSetVolume(System.IntPtr h, uint dwVolume);

        /// <summary>
        /// Holds the volume read by Mute so UnMute can restore it; UnMute before any Mute sets this
        /// starting value.
        /// </summary>
        private static uint _savedVolume = 0x000a;
        public static void Mute()
        {
            //Mute sounds in the main waveout.
            waveOutGetVolume(System.IntPtr.Zero, out _savedVolume);
            // Zero silences both channels, since the low and high words hold the left and right
            // levels.
            waveOutSetVolume(System.IntPtr.Zero, 0x0000);
        }

        public static void UnMute()
        {
            //Put volume on.
            waveOutSetVolume(System.IntPtr.Zero, _savedVolume);
        }
    }
}
