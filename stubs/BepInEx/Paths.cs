// Stand-in for BepInEx.Paths: the folders of the game and of the loader, set by the start.
namespace BepInEx
{
    public static class Paths
    {
        public static string GameRootPath { get; set; }
        public static string BepInExRootPath { get; set; }
        public static string ManagedPath { get; set; }
        public static string PluginPath { get; set; }
    }
}
