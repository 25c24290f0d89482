/*
 * Pins the verified pack's contents: each key is a path relative to the pack folder, written with
 * forward slashes, and each value is the lowercase hex SHA-256 digest that
 * AnimationEventCopyFix.SupportedFiles requires that file to have.
 */
using System.Collections.Generic;

namespace AetherialEndeavorsFixes
{
    /// <summary>
    /// Holds data only and is read by the pack verification in AnimationEventCopyFix.
    /// </summary>
    internal static class AnimationEventKnown
    {
        /// <summary>
        /// Holds sixteen entries: the seven asset bundles named exactly like the clips the copy fix
        /// marks, eight item definition files, and the manifest. Hashing manifest.txt pins its
        /// exact bytes, while the directory scan compares only its trimmed text. Every entry must
        /// match, so adding a key tightens the check, and any missing or altered file leaves the
        /// animation fix inactive.
        /// </summary>
        internal static readonly Dictionary<string, string> Files = new Dictionary<string, string>
        {
            { "AssetBundles/dualshot", "54f7ad1470731ccf75c3e0f8e72035eb96556add7b0ae8ee809715ac4a31983e" },
            { "AssetBundles/handgunshot", "c54f30b89fd83d5a48673781ded582fea5bc773c5397e5512160f3450730aa0f" },
            { "AssetBundles/musketshot", "27a7237edf8db282bde40932964e90c1e5b77dee5933e0ed1ce6a1e54a16482a" },
            { "AssetBundles/musketshotfix", "52936dd9cc3b2e4610be68162d2e6fd9591585118f3e3edb07efcb11e2152f73" },
            { "AssetBundles/pistolshot", "5238740b2d3d5e85e8c453c24595f4beb41f1d6b159c8c69a0498dae5be3c69e" },
            { "AssetBundles/reloadhandgun", "f7b51bc9629553299766173d8cbc28e845753b135cc5466a2e5897cc19be041d" },
            { "AssetBundles/reloadpistol", "7e1952724d7da987b2fe85763547676c350a8d02e12a6a48db1481fad0798164" },
            { "Items/-23250_Heat Bullet/-23250_Heat Bullet.xml", "fa716f83aec2bb5ebe4cbc9bcc4d4916c8f5773ebbfc94e969b74b4f6a0749de" },
            { "Items/-23260_Frost Bullet/-23260_Frost Bullet.xml", "240cdb4e25a0a6efe25fa649bdfd612cefc4fd83e4992129d64c84fe1be550ba" },
            { "Items/-23262_Blood Bullet/-23262_Blood Bullet.xml", "127aa10afcd899f74db5523618378b59ae081a505c6ecde6eb7448b10ded1c9b" },
            { "Items/-23277_Charged Bullet/-23277_Charged Bullet.xml", "ca3e3b0d75feb5ef6b60d8665d657e6d97ca40d314ec6e988910cd3597af0ac8" },
            { "Items/-35016_Wind Bullet/-35016_Wind Bullet.xml", "92bd77e9e6af5cec73521f76ea0fa417f5a73beaf8f9653e40c8a31b15ef6ae0" },
            { "Items/-35017_Ether Bullet/-35017_Ether Bullet.xml", "00bd72cc82c179fcdc587661d7e8c09ecab37e92a4b70bdd3946d44a733e4971" },
            { "Items/-35110_Shoot n Load (Off Hand)/-35110_Shoot n Load (Off Hand).xml", "a7855702274ab2a36ab7ecf81d509219beb96e37781d5ef25558fc823417a791" },
            { "Items/-35111_Shoot n Load (Main Hand)/-35111_Shoot n Load (Main Hand).xml", "2c153920b5330e867299cae289160af8fe3393efb6926f91fe8c4a79abcdb75b" },
            { "manifest.txt", "b4fbc606a000022b5c1d220f044c39657a3b2f5d9522486ccc136dc194d17e82" }
        };
    }
}
