/*
 * Holds hex color strings for call states; CALL and STATUS_OK share one value, so changing one
 * leaves the other unchanged.
 */
using System.Windows;

namespace DorleLia.Constantes
{
    public static class ColorApp
    {
        public const string CALL = "#5de1aa"; //Vert
        public const string PAUSE = "#fff371"; //Jaune
        public const string HANGUP = "#ff7171"; //Rouge
        public const string CONNECTING = "#5daee1"; //Bleu
        public const string STATUS_OK = "#5de1aa";
    }
}
