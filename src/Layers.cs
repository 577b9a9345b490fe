/*
 * Layer indices and the bit masks built from them.
 */
namespace GALMETO
{
    /// <summary>Project layer indices and masks.</summary>
    public static class Layers
    {
        public const int Default = 0;
        public const int Player = 8;
        public const int Threat = 9;
        public const int Ambient = 10;

        /// <summary>
        /// Bit 8 set gives 256; SolidMask adds bit 0 to make 257.
        /// </summary>
        public const int PlayerMask = 1 << Player;
        public const int SolidMask = (1 << Default) | PlayerMask;
    }
}
