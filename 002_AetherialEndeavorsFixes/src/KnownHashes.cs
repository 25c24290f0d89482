/*
 * Two static classes hold named string constants. Each value is 64 hexadecimal characters. The
 * constants are grouped by class name only, and nothing here uses or checks them.
 */
namespace AetherialEndeavorsFixes
{
    internal static class ChampionsKnown
    {
        public const string Hash105 = "4b5af7dc5458cab64738a096d4fbff5f652830aa2a8f577c2b795567e03b0f32";
        public const string Hash110 = "f65129f3a639a3f439d4e7c17b90a91b8a61553e1d0dafa4896c5d89b3584dd8";
        public const string Hash110Fixed = "2a50e742d0eee9aeec686ac768b3ca1ea2828376477d7e9dd83e84739a03d895";
        public const string GameHash = "01acb2e4bf1026868f021233bbd923f50a4d971e24582412879cca955f7adfa7";
    }

    internal static class RuntimeKnown
    {
        public const string ThiefHash = "42652e4c9a5f3acaea53852bda2e519de7647caeae1620192a3bc82a43c4c4a8";
    }
}
