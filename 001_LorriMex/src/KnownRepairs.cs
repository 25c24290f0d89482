/*
 * Builds the fixed table of RepairRule entries. Each entry pairs a target file name with the hash
 * recorded for its original contents, the hash recorded for the repaired result, and a Transform
 * that turns the input bytes into output bytes. Compiled .dll entries hand the bytes to
 * AssemblyRepairs.Repair with a string key. XML entries pass search and replacement text pairs to
 * RepairEngine.RepairXml, nesting the calls so the innermost pair runs first. Rules that need
 * several steps or a branch on the input hash use the private RepairBank and RepairMassaAlba
 * methods. Five alike bomb rules come from the BombSigil factory, and Create builds a new array on
 * each call.
 */
using System.Collections.Generic;

namespace LorriMex
{
    /// <summary>
    /// Holds only two hash constants and static methods, with no mutable state. Create is the only
    /// public member, and the private helpers exist only so rule entries can refer to them as their
    /// Transform delegates.
    /// </summary>
    public static class KnownRepairs
    {
        /// <summary>
        /// Hash that RepairBank compares the input against. It is also the single key in the
        /// banker-collision rule's UpgradeOutputHashes map, where it is paired with an output hash
        /// that differs from that rule's RepairedHash. That pairing lines up with the shorter path
        /// RepairBank takes for such input, which skips the collision step.
        /// </summary>
        private const string PreviousBankHash =
            "c66fed85b1eb3d64dab255c949cf4604de02e33bb64c619e11dac31c9bfb8c88";
        /// <summary>
        /// Shared between the Massa Alba rule's OriginalHash and the branch in RepairMassaAlba, so
        /// the rule and its transform always agree on which input counts as original. If the value
        /// is changed in one place, it cannot drift out of step with the other.
        /// </summary>
        private const string OriginalMassaAlba =
            "3274051514bd9eeab28fd9b86fc5e266eff8b6028bca92be0619ce7b77a2a653";

        /// <summary>
        /// Transform for the banker-collision rule, which runs up to two named assembly repairs in
        /// sequence. Input whose hash equals PreviousBankHash already has the first repair in it,
        /// so only "banker-town-only" is applied. Any other input, such as the rule's OriginalHash
        /// or its upgrade hash, gets "banker-collision" first and then "banker-town-only". The
        /// second repair therefore always works on bytes that have had the collision repair
        /// applied, whichever path was taken.
        /// </summary>
        private static byte[] RepairBank(byte[] input)
        {
            // The hash is taken from the bytes as passed in, before anything else changes them.
            // Reassigning input means the next line repairs the collision-repaired bytes, not the
            // original array.
            if (RepairEngine.Hash(input) != PreviousBankHash)
                input = AssemblyRepairs.Repair(input, "banker-collision");
            // Runs on every path through the method, so its result is what the method returns.
            return AssemblyRepairs.Repair(input, "banker-town-only");
        }

        /// <summary>
        /// Returns a new array on each call; nothing is cached. Every assembly entry except
        /// banker-collision passes its own Id as the key to AssemblyRepairs.Repair, so renaming an
        /// Id means renaming that key too. XML search texts spell out CRLF breaks and exact
        /// indentation. Nested RepairXml calls run innermost first. In perfect-self, the rename to
        /// FoodDepleteRate must run before the IsModifier pair, which searches for the new tag
        /// name. The clarity and wandering-alchemist transforms check Hash(input) against their
        /// OriginalHash to choose their steps. Some entries leave UpgradeHashes unset while others
        /// pass empty arrays.
        /// </summary>
        public static RepairRule[] Create() { return new[] {
            new RepairRule{Id="shinobi-cooldown-owner",FileName="TrainersOfAurai.dll",
                OriginalHash="fe777b15e7c160c8d6a6f704bbe59f108bd63f4af56bf95e6607c94156b42d40",
                RepairedHash="aecfd8b2e133b35023a0960bf3226337e43d8562a73a05ac3769730c483670de",
                Transform=input=>AssemblyRepairs.Repair(input,"shinobi-cooldown-owner")},
            new RepairRule{Id="customattributes-leech",FileName="CustomAttributes.dll",
                OriginalHash="3b1f9bfe89561ac13639919da141af9b0955c97099ff328d1d0f1f95f864cc8d",
                RepairedHash="485fcf14e423ab05c9fcb903518ec7e9d2183feaf9c4afaa626848d2a2e9dc75",
                UpgradeHashes=new string[]{},
                Transform=input=>AssemblyRepairs.Repair(input,"customattributes-leech")},
            new RepairRule{Id="dragonknight-helper",FileName="Dragon Knight.dll",
                OriginalHash="4425e7879e8be3a95980c327cb98fb398b84b45f6331a4c12cfcdaf7b90c07eb",
                RepairedHash="42905b38b0334c63d87b76eb3aa67b3734e44170386afa0b6060e723e845031e",
                UpgradeHashes=new []{"d337ddaf880a181c47b895779b84645207589c488ab8e7c705d220863e223461"},
                Transform=input=>AssemblyRepairs.Repair(input,"dragonknight-helper")},
            new RepairRule{Id="skiplogos-field",FileName="SkipLogos.dll",
                OriginalHash="4c6c593ee1a1cba2ee4fa9ebd00b13d643449f0f73fba64616e1ac8c4d51f6ca",
                RepairedHash="7af532effe99307978cfe05f420f7d8779459f20adfc4929b2400b9471833def",
                UpgradeHashes=new string[0],
                Transform=input=>AssemblyRepairs.Repair(input,"skiplogos-field")},
            new RepairRule{Id="priests-prayers-xml",FileName="-30433_ Giantkind Priest Prayers.xml",
                OriginalHash="1d906a60e1c717b5fa386b672f3daefb34336bbeb528701abc180fad5a9c0bbf",
                RepairedHash="7f3f4d64531c55817cd9501a6389b53cf776659ee2ec40b421b148a308720dc9",
                UpgradeHashes=new string[0],
                Transform=input=>RepairEngine.RepairXml(input,
                    "<IngredientData>\r\n      <IngredientData>","<IngredientData>")},
            new RepairRule{Id="palladium-knuckles-xml",
                FileName="2160080_Palladium Knuckles.xml",
                OriginalHash="b325e5152800c4e0d7f7f9db1b271a28b8447bf4a9c6f3bde9501b9520466d76",
                RepairedHash="824396046af3b655aace621871cbcf9a23c991e779bd0392029847306acb9188",
                UpgradeHashes=new string[0],
                CompatibleHashes=new []{"77c4d505d639e8e2ca5e1853c31421d0624e98b0b36232b7f0bdcea8c2e39d7e",
                    "9644c9fd0b52c98f6466a0ceeb67118c43f775e20691477dc1cfbe74d93393b0"},
                Transform=input=>RepairEngine.RepairXml(input,
                    "</SL_MeleeWeapon>","</SL_DualMeleeWeapon>")},
            new RepairRule{Id="sideloader-content",FileName="SideLoader.dll",
                OriginalHash="d56a937169c353096818b9a73c8c2aecce65eb2c4eb291dd79d4b717494c14ec",
                RepairedHash="5da977a019f2158e9217a0e86c4be05a039ea0cd1a1ba6a78a759aa2931d9052",
                UpgradeHashes=new[]{"6c8096b50787a2e696e36513d5ee317def6ff0d8b642d8f774d4d92fc6ecb70b",
                    "0526bc260d33a14db2eca6f7a3144db5a6aa1821b10f216405e993327554c1fb",
                    "80a709392fc8e1c573c83faf1e658e2f2e2bbfb2f00502dae80095b505ab3154",
                    "bf3b4b936df4b469020ad7e8f2feebd8b4ed8314fff7e7b5d013c990cc2e478c",
                    "9b3124476d050b65d07b5ac75573ca6d518e2f3b43c10cf3c8a8ac62340d31a1",
                    "62d6f77ba39d8f34d6fd30d0ab3a2ba3318daaa9013e2cacc44d2d3e3eae2a03",
                    "5784ca4ad4035ef194b6788b72794bf06e6ca9ce0cd4b1c447135f2625046d07"},
                Transform=input=>AssemblyRepairs.Repair(input,"sideloader-content")},
            new RepairRule{Id="npc-loot-iteration",FileName="HarrowfenNPCWeapons.dll",
                OriginalHash="4190af76a11be867e8e9a1ffd184b936b87ed18fc134452ea33fc60cccac5193",
                RepairedHash="964c953253bf2e1e59f9d2008fcdd6c0ef4ba1dbbdf5bc534e579af2064b1550",
                UpgradeHashes=new[]{"732115507d8257175c065f8541a248dc4f18f306f5a7f7ff8dfa65c64d0e9ddf"},
                Transform=input=>AssemblyRepairs.Repair(input,"npc-loot-iteration")},
            new RepairRule{Id="extended-event-log",FileName="SideLoader_ExtendedEffects.dll",
                OriginalHash="a778f75b29cca6cf6122afd872ca5dc9843c77f9d25cfcf22a9255fa1fa6446e",
                RepairedHash="0f72d4dc45abac91f3d3a4b865c1e359a382d556341ccf91bd6c65bcf2d264a4",
                UpgradeHashes=new string[0],
                Transform=input=>AssemblyRepairs.Repair(input,"extended-event-log")},
            new RepairRule{Id="mark-appearance",FileName="Mark.xml",
                OriginalHash="280ba1669a59ea80a4712a53f233dd941bba9b5d4f84180971169590f138609f",
                RepairedHash="46ff99565271c5d644cab3dcf1b5b7e6a9d04dbc994e79f6175b72ed1ab60adc",
                UpgradeHashes=new string[0],Transform=input=>RepairEngine.RepairXml(input,
                    "<SkinIndex>3</SkinIndex>","<SkinIndex>2</SkinIndex>")},
            new RepairRule{Id="flash-freeze-stat",FileName="45_FlashFreeze.xml",
                OriginalHash="970d8dcf707f7262e7a624393f64ccd5156a73dcfd7a0a3e54fa56925fc8cf55",
                RepairedHash="ba9491febcd89ddef9922ee841e956b3861e66ca76ce946941e3ac035d43e5cf",
                UpgradeHashes=new string[0],Transform=input=>RepairEngine.RepairXml(input,
                    "<Stat_Tag>IceDamage</Stat_Tag>","<Stat_Tag>FrostDamage</Stat_Tag>")},
            new RepairRule{Id="freeze-template",FileName="Freeze.xml",
                OriginalHash="c2133db2ebc8c894db78b7b3feb3151b2538ba82b8e8bdd5bd61850ba7b6470f",
                RepairedHash="61a03ceddf37c02e00d61820129303f062088ec03e07f9f2ffd2c1ecdb2aed21",
                UpgradeHashes=new []{"dd0b83d78ff8bd0efa54e86ed7e8fd63473485278b8e1ec3aaaeed48154cfd51"},
                Transform=RepairEngine.RepairFreeze},
            new RepairRule{Id="migraine-template",FileName="Mild Migraine.xml",
                OriginalHash="4070b6b7b325febb592819b1ebfdd7621bb15834cc299f1c27b4cc73fe8048a5",
                RepairedHash="1f1a11ef157c1b7034af765ae307aef61579f5f78dfa87932dc723dedee9066a",
                UpgradeHashes=new string[0],Transform=input=>RepairEngine.RepairXml(input,
                    "<TargetStatusIdentifier>Mild Migraine</TargetStatusIdentifier>",
                    "<TargetStatusIdentifier>Weaken</TargetStatusIdentifier>")},
            new RepairRule{Id="ice-nova-chill",FileName="Ice Nova.xml",
                OriginalHash="ee20bfdae12e57906e2e79292a4d6bf27aaa25df71f28d44aa3f134d4312c467",
                RepairedHash="2e09090829bf7bf100d3e40a64622e489f6e3d0f6d816c93482f4eac37a97070",
                UpgradeHashes=new string[0],Transform=input=>RepairEngine.RepairXml(input,
                    "<StatusEffect>Chilled</StatusEffect>","<StatusEffect>Chill</StatusEffect>")},
            new RepairRule{Id="lost-memories-mana",FileName="Lost Memories (-23317).xml",
                OriginalHash="85cdef50dcc838b464a5b5ea18f77f7a7caf30607e26d2af4dacdbef231a892b",
                RepairedHash="623147bada839030d65aff9b816a895944234e94f99ed9f4a838df543841ac66",
                UpgradeHashes=new string[0],Transform=input=>RepairEngine.RepairXml(input,
                    "<Stat_Tag>ManaCostReduction</Stat_Tag>\r\n          <AffectQuantity>-50</AffectQuantity>",
                    "<Stat_Tag>ManaUse</Stat_Tag>\r\n          <AffectQuantity>50</AffectQuantity>")},
            new RepairRule{Id="thief-equipment",FileName="-30442_ Thief.xml",
                OriginalHash="d339d9342e203e7ff5d664e501a182ddd5585b061e19e6bde5be8eeb19c50536",
                RepairedHash="42652e4c9a5f3acaea53852bda2e519de7647caeae1620192a3bc82a43c4c4a8",
                UpgradeHashes=new string[0],Transform=input=>RepairEngine.RepairXml(input,
                    "  <Effects>\r\n    <SL_EffectTransform>\r\n      <TransformName>Effects</TransformName>\r\n"
                    + "      <Position xsi:nil=\"true\" />\r\n      <Rotation xsi:nil=\"true\" />\r\n"
                    + "      <Scale xsi:nil=\"true\" />\r\n      <Effects>\r\n"
                    + "        <SL_Effect xsi:type=\"SL_AffectStat\">\r\n          <Delay>0</Delay>\r\n"
                    + "          <SyncType>OwnerSync</SyncType>\r\n"
                    + "          <OverrideCategory>None</OverrideCategory>\r\n"
                    + "          <Stat_Tag>Detectability</Stat_Tag>\r\n"
                    + "          <AffectQuantity>-12</AffectQuantity>\r\n"
                    + "          <IsModifier>false</IsModifier>\r\n          <Duration>-1</Duration>\r\n"
                    + "        </SL_Effect>\r\n        <SL_Effect xsi:type=\"SL_AffectStat\">\r\n"
                    + "          <Delay>0</Delay>\r\n"
                    + "          <SyncType>OwnerSync</SyncType>\r\n"
                    + "          <OverrideCategory>None</OverrideCategory>\r\n"
                    + "          <Stat_Tag>VisualDetectability</Stat_Tag>\r\n"
                    + "          <AffectQuantity>-12</AffectQuantity>\r\n"
                    + "          <IsModifier>false</IsModifier>\r\n          <Duration>-1</Duration>\r\n"
                    + "        </SL_Effect>\r\n      </Effects>\r\n    </SL_EffectTransform>\r\n"
                    + "  </Effects>","  <Effects />")},
            new RepairRule{Id="song-plagues-hive",FileName="Song of Plagues (-35540).xml",
                OriginalHash="bf68908098730d96a10911631663de57aa3fb84adc0376ea287a9b4fa31a81a5",
                RepairedHash="69ce687bf1f534f11ec1435212b3f0c222fb125499abda5f0ffa90060a503633",
                UpgradeHashes=new string[0],Transform=input=>RepairEngine.RepairXml(input,
                    "<SelectorValue>HiveInfestation2</SelectorValue>",
                    "<SelectorValue>hiveInfestation2</SelectorValue>")},
            new RepairRule{Id="frozen-avatar-family",FileName="FrostJuggernaut.xml",
                OriginalHash="1ccbb6ce5b32c25dfc112205914d2a66fb17229f0f536f896528a5603bc1b8d5",
                RepairedHash="b75c3179d9796f742991f549d8adf078907adbf2f641e65c8bb51ffd0800730f",
                UpgradeHashes=new string[0],Transform=input=>RepairEngine.RepairXml(input,
                    "<FamilyMode>Reference</FamilyMode>","<FamilyMode>Bind</FamilyMode>")},
            new RepairRule{Id="grinding-tools-cleanup",FileName="grindingtools (-36001).xml",
                OriginalHash="d326bcc651d476dd0d04bdd73917604eaeb5c64d5edf045e8783dc0547373e20",
                RepairedHash="5e5df49eda435c1234272c2e93db2f67bda4ed7844f75df1ad389150f6161885",
                UpgradeHashes=new string[0],Transform=input=>RepairEngine.RepairXml(input,
                    "<SelectorValue>grindingtoolss</SelectorValue>",
                    "<SelectorValue>grindingtools</SelectorValue>")},
            new RepairRule{Id="crawlberry-corruption",FileName="-36058_Crawlberry Cake.xml",
                OriginalHash="b103b1aad33c24f16b1c1f021aeec1e315add90c571a93f67d6f68b76b8ba9ec",
                RepairedHash="db8be81185ca69a89f0b57367818e7b710574556cdd515c76259acfc83bcc0c7",
                UpgradeHashes=new string[0],Transform=input=>RepairEngine.RepairXml(input,
                    "<StatusEffect>Corruption Recovery</StatusEffect>",
                    "<StatusEffect>Corruption Recovery 1</StatusEffect>")},
            new RepairRule{Id="trail-blaze-status",FileName="-1007_Trailblaze.xml",
                OriginalHash="48220e37a195858c0f4db71ee834daee47ecd452235f0f2ad5d5813034e674f6",
                RepairedHash="d7c12f4437adf9b86053679361186680952cf55c7657b7af8cbc6fa6355a0ed7",
                UpgradeHashes=new string[0],Transform=input=>RepairEngine.RepairXml(input,
                    "<StatusEffect>Blazing</StatusEffect>","<StatusEffect>Blaze</StatusEffect>")},
            new RepairRule{Id="heal-self-poison",FileName="Heal Self.xml",
                OriginalHash="eb291407cf1cd522c096097fffe137c09abbfef15a0ac1480a781e25cf09379f",
                RepairedHash="e73759c5be045383e267f66ac9559eb45ed94591dd94125952e3175e71a24ec7",
                UpgradeHashes=new string[0],CompatibleHashes=new []{
                    "22ec70b1425387c2e67be74095fe8ac021ac4c770db9a28b254619e85563c4cc"},
                Transform=input=>RepairEngine.RepairXml(input,
                    "<CleanseType>StatusType</CleanseType>\r\n          <SelectorValue>Poisoned +</SelectorValue>",
                    "<CleanseType>StatusSpecific</CleanseType>\r\n          <SelectorValue>Poisoned +</SelectorValue>")},
            new RepairRule{Id="decay-sigil-family",FileName="-35006_Decay Sigil.xml",
                OriginalHash="30bb292ace79d00b174b0cd7312fc2df16fd23b00fed8a9cbe12e06ff10fe4f3",
                RepairedHash="120644e05643593a070ead68d4ef6fe9a7dd8c5317dd61861e9b4d6fccce38a0",
                UpgradeHashes=new string[0],Transform=input=>RepairEngine.RepairXml(input,
                    "<CleanseType>StatusType</CleanseType>\r\n          <SelectorValue>MiniSigil</SelectorValue>",
                    "<CleanseType>StatusFamily</CleanseType>\r\n          <SelectorValue>MiniSigil</SelectorValue>")},
            new RepairRule{Id="shinobi-scroll-tag",FileName="NinjaScroll.xml",
                OriginalHash="271bc6190b04e72a1b434ff21b3066f85cdbc58b7b07364ef412f77d149420f0",
                RepairedHash="0271d6e7e72ec5de34616fec382bdecfdfd563d611a231b22986d246d8ce54a5",
                UpgradeHashes=new string[0],Transform=input=>RepairEngine.RepairXml(input,
                "<string>Consumable</string>","<string>Consummable</string>")},
            new RepairRule{Id="runic-halberd-tag",FileName="Runic Halberd.xml",
                OriginalHash="3e5bd024dbba7a52ae6147240be3d29f84f6de973669f27fef7896d9c9833c31",
                RepairedHash="ca6f9282d82415ed70b48fb821ef59e0b5e12da5873342eb7b86978fdef8793a",
                UpgradeHashes=new string[0],Transform=input=>RepairEngine.RepairXml(input,
                "<string>Polearm</string>","<string>Pole Arm</string>")},
            new RepairRule{Id="vendavel-after-load",FileName="QuestsOfAurai.dll",
                OriginalHash="ad51aef86e28b2d3ddeb2a518783a4da7bcc745f0c41742e9170d32a9c64acf7",
                RepairedHash="2d1faf8462dc4cf4e4c5afb1f150f7913f2ecb3ed240e1bc862b340c931b5c8d",
                UpgradeHashes=new string[0],Transform=input=>AssemblyRepairs.Repair(input,"vendavel-after-load")},
            new RepairRule{Id="communicator-optional-overrides",FileName="OutwardModsCommunicator.dll",
                OriginalHash="e2a207b6280f41070fe52d697e2360d06b6abb02ed22b0f81af67014263064fe",
                RepairedHash="83a96a60f8fa91f1e0fbbb9b504c7ddec26c1e2daf559a8c3f6c7e8e76009229",
                UpgradeHashes=new string[0],Transform=input=>AssemblyRepairs.Repair(input,
                    "communicator-optional-overrides")},
            new RepairRule{Id="generous-health-family",FileName="-40202_Generous Health Recovery.xml",
                OriginalHash="7b1efaba822bca999288480b057aa21f50535effaf7aa2cf3cb7e5ef3c5ec51a",
                RepairedHash="b0b42ccf53569679f21b1163697c907725c5b1b98ca92240b682131bbf18e783",
                UpgradeHashes=new string[0],Transform=input=>RepairEngine.RepairXml(input,
                    "<FamilyMode>Reference</FamilyMode>\r\n  "
                    + "<ReferenceFamilyUID>harrowfen.soulartifact</ReferenceFamilyUID>",
                    "<FamilyMode>Bind</FamilyMode>\r\n  <BindFamily>\r\n    "
                    + "<UID>harrowfen.soulartifact</UID>\r\n    <Name>Generous Health Recovery</Name>\r\n    "
                    + "<StackBehaviour>IndependantUnique</StackBehaviour>\r\n    <MaxStackCount>1</MaxStackCount>\r\n"
                    + "    <LengthType>Short</LengthType>\r\n  </BindFamily>")},
            new RepairRule{Id="golden-medicament-cures",FileName="Golden Medicament (-23316).xml",
                OriginalHash="e1310f37727bfeac576d0beec1daf3ebacc16ae40cb686314f98a1a1ff7ac2f0",
                RepairedHash="dd37a76eea81827feacbe958d0eb04b3c1478291e27f337143680e7251f4a2db",
                UpgradeHashes=new string[0],Transform=input=>RepairEngine.RepairXml(
                    RepairEngine.RepairXml(RepairEngine.RepairXml(RepairEngine.RepairXml(RepairEngine.RepairXml(
                        RepairEngine.RepairXml(input,
                            "<CleanseType>StatusType</CleanseType>\r\n          "
                            + "<SelectorValue>Infection</SelectorValue>",
                            "<CleanseType>StatusFamily</CleanseType>\r\n          "
                            + "<SelectorValue>jFnA16LJaEKXCBB6JSffHA</SelectorValue>"),
                        "<CleanseType>StatusType</CleanseType>\r\n          <SelectorValue>Cold</SelectorValue>",
                        "<CleanseType>StatusFamily</CleanseType>\r\n          "
                        + "<SelectorValue>nJ7HATl_Q0qHOI4u5pYjpg</SelectorValue>"),
                    "<CleanseType>StatusType</CleanseType>\r\n          "
                    + "<SelectorValue>Indigestion</SelectorValue>",
                    "<CleanseType>StatusFamily</CleanseType>\r\n          "
                    + "<SelectorValue>tWe4Kv_Oik6LysHxZbzF2Q</SelectorValue>"),
                    "<CleanseType>StatusType</CleanseType>\r\n          <SelectorValue>Leywilt</SelectorValue>",
                    "<CleanseType>StatusFamily</CleanseType>\r\n          "
                    + "<SelectorValue>Hbz4KWy9DkOvWdwqG7mbow</SelectorValue>"),
                    "<CleanseType>StatusType</CleanseType>\r\n          "
                    + "<SelectorValue>HiveInfestation</SelectorValue>",
                    "<CleanseType>StatusFamily</CleanseType>\r\n          "
                    + "<SelectorValue>YwwgJykLvkibfGVn8EAv9g</SelectorValue>"),
                    "<CleanseType>StatusType</CleanseType>\r\n          <SelectorValue>MeekaFever</SelectorValue>",
                    "<CleanseType>StatusFamily</CleanseType>\r\n          "
                    + "<SelectorValue>vlYM8EkifEinMf4yMbkjqA</SelectorValue>")},
            new RepairRule{Id="permafrost-application",FileName="DebugAddPerma.xml",
                OriginalHash="36d73c91f25b316ae84e5b489ae3e49c59aa05100bd155bd90b24c79e650619b",
                RepairedHash="863613eaa4c9eec6d5d4749440ede175c8651240c218d920fd55511cdffd6161",
                UpgradeHashes=new string[0],Transform=input=>RepairEngine.RepairXml(
                    RepairEngine.RepairXml(input,"xsi:type=\"SL_AddBoonEffect\"",
                        "xsi:type=\"SL_AddStatusEffect\""),
                    "          <AmplifiedEffect />\r\n","")},
            new RepairRule{Id="caldera-chef-icon",FileName="CalderaChef-blackrose.xml",
                OriginalHash="a063f0b0f9af7e5a98011ad8eb53b88a188ef8b76f5b49b28c1f495cf5ee9280",
                RepairedHash="92b360b06b79ea424c377761f10712b1a5d4cba80cee01ed068318612f96719c",
                UpgradeHashes=new string[0],Transform=input=>RepairEngine.RepairXml(input,
                    "<SkillTree>","<SkillTree>\r\n    <SLPackName>emberloft-Cooking_Master</SLPackName>")},
            new RepairRule{Id="cheese-base-visual",FileName="-58000_Cheese.xml",
                OriginalHash="5b90476cb58cf87ca24c734a66086aff11d2d126ef1889f991b724f5f4527654",
                RepairedHash="22965db30a5318879e0f4721ed1e84b344149c75166d33281af27480bbbbeab5",
                UpgradeHashes=new string[0],Transform=input=>RepairEngine.RepairXml(input,
                    "<ResourcesPrefabPath>Assets/_Prefabs/_ItemsAssets/4000000_Consumables/"
                    + "400000_WildFood/4000380_BoozuMilk_v</ResourcesPrefabPath>",
                    "<ResourcesPrefabPath />")},
            new RepairRule{Id="gargoyle-blade-effect",FileName="-40106_Draw Gargoyle Blade.xml",
                OriginalHash="bc51eda14f198790d920cb428adcc2c5b3622b5752e8fada60f3413326c2c8ba",
                RepairedHash="ad1e3b3082492ee7f33aa4fbf36dbbfdfa447d40e096653fedb3b5c451e36fa2",
                UpgradeHashes=new string[0],Transform=input=>RepairEngine.RepairXml(
                    input,"<TransformName />","<TransformName>Normal</TransformName>")},
            new RepairRule{Id="gargoyle-mace-effect",FileName="-40105_Draw Gargoyle Mace.xml",
                OriginalHash="5a32d6ec285f2dd7385882045e6397a83850b639c12ff11b854b204f0f247eaa",
                RepairedHash="19bca650bf2f700f59f38b88277bcf0aa3e9ff57bb9cb0ae6d9b821ee216c59a",
                UpgradeHashes=new string[0],Transform=input=>RepairEngine.RepairXml(
                    input,"<TransformName />","<TransformName>Normal</TransformName>")},
            new RepairRule{Id="greater-mana-effect",FileName="greaterManaRegenerationEffect.xml",
                OriginalHash="0e0ee2eb2f2f27001bc5304e98ec99745a8c10da62ccbfee56a5f70f569c9b2c",
                RepairedHash="ad75b137b713908f178be49fe149f0e525084cf02c9ddd2bf2617dcb84555c8b",
                UpgradeHashes=new string[0],Transform=input=>RepairEngine.RepairXml(
                    input,"<TransformName />","<TransformName>Normal</TransformName>")},
            new RepairRule{Id="enchantments-viewer-descriptions",FileName="OutwardEnchantmentsViewer.dll",
                OriginalHash="97f90c355efd4b4816bae517e943dc34ebd8e0e0996baa01d6d2b412514243a3",
                RepairedHash="6bb2a0085e1e83ecfb53ec4da142aa2f6daeea84da76ed16cb2cae1595f95b61",
                UpgradeHashes=new string[0],Transform=input=>AssemblyRepairs.Repair(input,"enchantments-viewer-descriptions")},
            new RepairRule{Id="deferred-runic-arsenal",FileName="RunicArsenal.dll",
                OriginalHash="2e2ca06566d6a783e412b9c84bd32ca4aee19e3e6f33fe2ba37a43f454c1fd09",
                RepairedHash="a922fe8c8c922598ab50c0925415d01c94b1eaf0906e5ed9598ec32ed8593be7",
                UpgradeHashes=new string[0],Transform=input=>AssemblyRepairs.Repair(input,"deferred-runic-arsenal")},
            new RepairRule{Id="deferred-runic-dagger",FileName="RunicDagger.dll",
                OriginalHash="ac1fc6177c2f58037d7a6320531f335c41c3006669222e104bb6c56c2b9f1b5b",
                RepairedHash="3bd1a4ebd50636206d35be2484561262f9a6328c9230b0ab9b0afa544d538259",
                UpgradeHashes=new string[0],Transform=input=>AssemblyRepairs.Repair(input,"deferred-runic-dagger")},
            new RepairRule{Id="deferred-runic-blades",FileName="CraftableRunicBlades.dll",
                OriginalHash="1c9a8bcce1e8ca4a663032ad4ffb021d74c684e84cb319d3e0dd5305d510ac47",
                RepairedHash="399c4797589d1b4843ad18e91cf469688aa11525b8cce3415fcaca837dd7140c",
                UpgradeHashes=new string[0],Transform=input=>AssemblyRepairs.Repair(input,"deferred-runic-blades")},
            new RepairRule{Id="crusader-effect-name",FileName="Crusader.dll",
                OriginalHash="b6497fcdd0b0d47dd7c24d3e9de427577dfb7337eb9cb42c815f6f7050ff8e7d",
                RepairedHash="dc4f1dedbc77f5dbb6a72c855e5af5510e2c68516d2d58c1cebaece9c20243cb",
                UpgradeHashes=new string[0],Transform=input=>AssemblyRepairs.Repair(input,"crusader-effect-name")},
            new RepairRule{Id="relic-effect-name",FileName="RelicKeeper.dll",
                OriginalHash="7a6914345626ec5ada40ab60ab114a55265153a3dc986c3270dcda26a2fbdbd3",
                RepairedHash="e44684e4ed8fca6d2120cb38399d17c11a2033dfb12643fd4447a97abdfedc29",
                UpgradeHashes=new string[0],Transform=input=>AssemblyRepairs.Repair(input,"relic-effect-name")},
            new RepairRule{Id="runic-tag-runic-blade",FileName="Runic Blade.xml",
                OriginalHash="d372676c94fa794147ed557366ee8aef4dcd243f9a80f983bea7202b2f82e6a1",
                RepairedHash="ea1b6cb125826cc5c267d8454aa4a1bdeef830f41301443ade0b9b260e51492a",
                UpgradeHashes=new string[0],Transform=input=>RepairEngine.RepairXml(input,
                    "<string>1 Handed</string>","")},new RepairRule{Id="runic-tag-runic-axe",
                FileName="Runic Axe.xml",
                OriginalHash="7c2673c8c6f48dbfda9e17d0501f095ac0ef5ca5d0ed59d1032be02aade67a37",
                RepairedHash="0ab7126155b8fd383ff68dd355a766d7162708e04524d0e452f6e11d05ff2455",
                UpgradeHashes=new string[0],Transform=input=>RepairEngine.RepairXml(input,
                    "<string>1 Handed</string>","")},
            new RepairRule{Id="runic-tag-runic-morningstar",FileName="Runic Morningstar.xml",
                OriginalHash="5c3d78d93f90a78c9da02b7358dc49145b1ec1c71762295467dc6224c32a978d",
                RepairedHash="a6cd1a6212db22621e3f37ee821fe91e6016774fdc6c3bc15f93016c9f4c625e",
                UpgradeHashes=new string[0],Transform=input=>RepairEngine.RepairXml(input,
                    "<string>1 Handed</string>","")},
            new RepairRule{Id="runic-tag-runic-chakram",FileName="Runic Chakram.xml",
                OriginalHash="54fce04bcc6d03fa97a6e7acedc5698dc29f811c21d22d823aaaf6ae459121f0",
                RepairedHash="65c56463364380f90a3bef02b7498e4bba5b530af244e7ce6162a506b56df2d0",
                UpgradeHashes=new string[0],Transform=input=>RepairEngine.RepairXml(input,
                    "<string>Off Hand</string>","<string>Chakram</string>")},
            new RepairRule{Id="runic-tag-runic-dagger",FileName="Runic Dagger.xml",
                OriginalHash="919025783f0adedb4723e49c6a32ac48ed8b80302b9db5991bb3cab1853fcff7",
                RepairedHash="647e5421471eb6a36945b0bc3a3fc3ff6e771fd820ece4bac228dbe3b1160669",
                UpgradeHashes=new string[0],Transform=input=>RepairEngine.RepairXml(input,
                    "<string>Off Hand</string>","<string>Dague</string>")},
            new RepairRule{Id="ice-conjure-reference",FileName="8100150_Conjure.xml",
                OriginalHash="5f82e47c45ba94b201d3e543cbfc079fe4a0fa04413f76972e46e05ff85bac77",
                RepairedHash="a3bd2d38afddd75fc323819105d8ddac127750dc45b8205a4b87318a7b9bcddd",
                UpgradeHashes=new string[0],
                CompatibleHashes=new []{"470099aee320dedf599d26c1a8aabbc199c0bc612450e3c148c00d9628b0a0de",
                    "b245af62f05e0ae2d804ebd8c31410d1ad084d3884d9157138deb05348e3a09f",
                    "cfe06ae32cd9c522c5d56f3d8c1b09cea83490e884d35b130b06285e1ce75091"},
                Transform=input=>RepairEngine.RepairXml(
                    RepairEngine.RepairXml(RepairEngine.RepairXml(input,
                        "<GreaterWeaponID>0</GreaterWeaponID>","<GreaterWeaponID>2000253</GreaterWeaponID>"),
                        "<PrefixImbueID>0</PrefixImbueID>","<PrefixImbueID>-1</PrefixImbueID>"),
                    "<PrefixGreaterImbueID>0</PrefixGreaterImbueID>",
                    "<PrefixGreaterImbueID>-1</PrefixGreaterImbueID>")},
            new RepairRule{Id="martial-owner",FileName="MartialArtist.dll",
                OriginalHash="cbebf5c2c09210098fb8c02000f5ef3824c390d4251ce02f862f102b21521463",
                RepairedHash="b015adfd33eff9416ee7eebcf1aed88c070d88b6bf62fa6b3286051a140a2521",
                UpgradeHashes=new string[0],Transform=input=>AssemblyRepairs.Repair(input,"martial-owner")},
            new RepairRule{Id="banker-collision",FileName="BankOfAurai.dll",
                OriginalHash="8beb92ed17ce92bbd879ebcb5067fb7000d0659aa45c226b7bc9bf0f0f6a9a6d",
                RepairedHash="f3137ef623fad0d893cd52d6999fddf5f14aa50bd188278286ff68743094f924",
                UpgradeHashes=new []{"3412b719d4bb371ce919a9a4b290306b041838f83ea8e6b59015c11e7ab5c67d"},
                UpgradeOutputHashes=new Dictionary<string,string>{
                    { PreviousBankHash,"89782f63918feeacd93917d4f524781cc18268ec53d04b2bb6d48bfbc37d6398" }},
                Transform=RepairBank},
            new RepairRule{Id="shared-recipes-join",FileName="SharedRecipes.dll",
                PackageDirectory="tidewright-SharedRecipes",
                OriginalHash="ade46f9e89e4211c3ad4fe74d57214d362e464dfcdcb1f2961b7b9ef01327cc3",
                RepairedHash="6cd9b677d8f44b8ac66092eb33fc933615a819fe17374aa2618c4fa012b145cf",
                Transform=input=>AssemblyRepairs.Repair(input,"shared-recipes-join")},
            new RepairRule{Id="flame-anor-tag",FileName="CrusadersEquipment.dll",
                OriginalHash="dabbcff11a5eecd75d4f42683a4a8254628890e59f6e41fa25484774337935a9",
                RepairedHash="2c09aa923037b1702fd08b442465f3e2265e50f4d8fb5b33f5edc1117d925922",
                UpgradeHashes=new string[0],Transform=input=>AssemblyRepairs.Repair(input,"flame-anor-tag")},
            new RepairRule{Id="leo-idle-pose",FileName="IntroLeo.xml",
                OriginalHash="a322b36a1bdd7f5b25cdfdfc11d8903a68a822b2766c9ad0bad610218ebfc529",
                RepairedHash="ed1780fe5ecd597d8ae943cfa9ef243079248b9195b7737980b15871767fba29",
                UpgradeHashes=new string[0],Transform=input=>RepairEngine.RepairXml(input,
                    "<StartingPose>IdleAlternate</StartingPose>","<StartingPose>NONE</StartingPose>")},
            new RepairRule{Id="champions-visual-1903",FileName="-1903_Spectral Candle Robes.xml",
                OriginalHash="07bb4afb12b61fbfba79af6f5a1f7b7b1a43537f0981dfa33c9035988fb7e697",
                RepairedHash="d5a737cb967655e1f646dacdc301a6af057d268d3c028db5814e15d409314e1b",
                UpgradeHashes=new string[0],Transform=input=>RepairEngine.RepairXml(input,
                    "<SpecialItemVisuals xsi:type=\"SL_ArmorVisuals\">\r\n    "
                    + "<ResourcesPrefabPath>Assets/_Prefabs/_ItemsAssets/3000000_Armors/"
                    + "3300130_CalixaArmor_e_v</ResourcesPrefabPath>\r\n"
                    + "    <Prefab_SLPack>Release</Prefab_SLPack>\r\n    <Prefab_AssetBundle />\r\n"
                    + "    <Prefab_Name>9210001_Candle Robes</Prefab_Name>\r\n    <Position>\r\n      "
                    + "<x>0</x>\r\n      <y>0</y>\r\n      <z>0</z>\r\n    </Position>\r\n    <Rotation>\r\n      "
                    + "<x>-7.01670955E-15</x>\r\n      <y>180</y>\r\n      <z>-7.01670955E-15</z>\r\n    "
                    + "</Rotation>\r\n    <Scale>\r\n      <x>1</x>\r\n      <y>1</y>\r\n      <z>1</z>\r\n    "
                    + "</Scale>\r\n    <PositionOffset xsi:nil=\"true\" />\r\n    <RotationOffset xsi:nil=\"true\" />\r\n    "
                    + "<HideFace>false</HideFace>\r\n    <HideHair>false</HideHair>\r\n  </SpecialItemVisuals>",
                    "<SpecialItemVisuals xsi:type=\"SL_ArmorVisuals\">\r\n    "
                    + "<ResourcesPrefabPath>Assets/_Prefabs/_ItemsAssets/3000000_Armors/"
                    + "3300130_CalixaArmor_e_v</ResourcesPrefabPath>\r\n"
                    + "    <Prefab_SLPack />\r\n    <Prefab_AssetBundle />\r\n"
                    + "    <Prefab_Name>9210001_Candle Robes</Prefab_Name>\r\n    <Position>\r\n      "
                    + "<x>0</x>\r\n      <y>0</y>\r\n      <z>0</z>\r\n    </Position>\r\n    <Rotation>\r\n      "
                    + "<x>-7.01670955E-15</x>\r\n      <y>180</y>\r\n      <z>-7.01670955E-15</z>\r\n    "
                    + "</Rotation>\r\n    <Scale>\r\n      <x>1</x>\r\n      <y>1</y>\r\n      <z>1</z>\r\n    "
                    + "</Scale>\r\n    <PositionOffset xsi:nil=\"true\" />\r\n    <RotationOffset xsi:nil=\"true\" />\r\n    "
                    + "<HideFace>false</HideFace>\r\n    <HideHair>false</HideHair>\r\n  </SpecialItemVisuals>")},
            new RepairRule{Id="champions-visual-1906",
                FileName="-1906_Spectral Oathbound Chestplate.xml",
                OriginalHash="8a2490dccd4c1d5b28c981db050713499eec4d8717a893c02796f80cfbb685b0",
                RepairedHash="51fa10d543693ca7c4eb0f3a07d1539f76f3871ed2c6f857f4c4ec88908ebb32",
                UpgradeHashes=new string[0],Transform=input=>RepairEngine.RepairXml(
                    RepairEngine.RepairXml(input,
                        "<ItemVisuals>\r\n    <ResourcesPrefabPath>Assets/_Prefabs/_ItemsAssets/"
                        + "3000000_Armors/3100060_PalladiumArmor_v</ResourcesPrefabPath>\r\n"
                        + "    <Prefab_SLPack>Release</Prefab_SLPack>\r\n    <Prefab_AssetBundle />\r\n"
                        + "    <Prefab_Name>9210003_Candle Breastplate</Prefab_Name>\r\n    <Position>\r\n      "
                        + "<x>0</x>\r\n      <y>0</y>\r\n      <z>0</z>\r\n    </Position>\r\n    <Rotation>\r\n      "
                        + "<x>-0</x>\r\n      <y>0</y>\r\n      <z>0</z>\r\n    </Rotation>\r\n    <Scale>\r\n      "
                        + "<x>1</x>\r\n      <y>1</y>\r\n      <z>1</z>\r\n    </Scale>\r\n    "
                        + "<PositionOffset xsi:nil=\"true\" />\r\n    <RotationOffset xsi:nil=\"true\" />\r\n  "
                        + "</ItemVisuals>",
                        "<ItemVisuals>\r\n    <ResourcesPrefabPath>Assets/_Prefabs/_ItemsAssets/"
                        + "3000000_Armors/3100060_PalladiumArmor_v</ResourcesPrefabPath>\r\n"
                        + "    <Prefab_SLPack />\r\n    <Prefab_AssetBundle />\r\n"
                        + "    <Prefab_Name>9210003_Candle Breastplate</Prefab_Name>\r\n    <Position>\r\n      "
                        + "<x>0</x>\r\n      <y>0</y>\r\n      <z>0</z>\r\n    </Position>\r\n    <Rotation>\r\n      "
                        + "<x>-0</x>\r\n      <y>0</y>\r\n      <z>0</z>\r\n    </Rotation>\r\n    <Scale>\r\n      "
                        + "<x>1</x>\r\n      <y>1</y>\r\n      <z>1</z>\r\n    </Scale>\r\n    "
                        + "<PositionOffset xsi:nil=\"true\" />\r\n    <RotationOffset xsi:nil=\"true\" />\r\n  "
                        + "</ItemVisuals>"),"<SpecialItemVisuals xsi:type=\"SL_ArmorVisuals\">\r\n    "
                        + "<ResourcesPrefabPath>Assets/_Prefabs/_ItemsAssets/3000000_Armors/"
                        + "3100060_PalladiumArmor_e_v</ResourcesPrefabPath>\r\n"
                        + "    <Prefab_SLPack>Release</Prefab_SLPack>\r\n    <Prefab_AssetBundle />\r\n"
                        + "    <Prefab_Name>9210003_Candle Breastplate</Prefab_Name>\r\n    <Position>\r\n      "
                        + "<x>0</x>\r\n      <y>0</y>\r\n      <z>0</z>\r\n    </Position>\r\n    <Rotation>\r\n      "
                        + "<x>-7.01670955E-15</x>\r\n      <y>180</y>\r\n      <z>-7.01670955E-15</z>\r\n    "
                        + "</Rotation>\r\n    <Scale>\r\n      <x>1</x>\r\n      <y>1</y>\r\n      <z>1</z>\r\n    "
                        + "</Scale>\r\n    <PositionOffset xsi:nil=\"true\" />\r\n    <RotationOffset xsi:nil=\"true\" />\r\n    "
                        + "<HideFace>false</HideFace>\r\n    <HideHair>false</HideHair>\r\n  </SpecialItemVisuals>",
                        "<SpecialItemVisuals xsi:type=\"SL_ArmorVisuals\">\r\n    "
                        + "<ResourcesPrefabPath>Assets/_Prefabs/_ItemsAssets/3000000_Armors/"
                        + "3100060_PalladiumArmor_e_v</ResourcesPrefabPath>\r\n"
                        + "    <Prefab_SLPack />\r\n    <Prefab_AssetBundle />\r\n"
                        + "    <Prefab_Name>9210003_Candle Breastplate</Prefab_Name>\r\n    <Position>\r\n      "
                        + "<x>0</x>\r\n      <y>0</y>\r\n      <z>0</z>\r\n    </Position>\r\n    <Rotation>\r\n      "
                        + "<x>-7.01670955E-15</x>\r\n      <y>180</y>\r\n      <z>-7.01670955E-15</z>\r\n    "
                        + "</Rotation>\r\n    <Scale>\r\n      <x>1</x>\r\n      <y>1</y>\r\n      <z>1</z>\r\n    "
                        + "</Scale>\r\n    <PositionOffset xsi:nil=\"true\" />\r\n    <RotationOffset xsi:nil=\"true\" />\r\n    "
                        + "<HideFace>false</HideFace>\r\n    <HideHair>false</HideHair>\r\n  "
                        + "</SpecialItemVisuals>")},
            new RepairRule{Id="champions-visual-1907",FileName="-1907_Spectral Elatt's Visage.xml",
                OriginalHash="330233e55639ac08b10359a7cca5b10c2196da5f288436e5a7f8e8f1a5428813",
                RepairedHash="1944bd56856d9c64470b782cebb9a4ba2d34ec5aa3867cf2896852417eff6164",
                UpgradeHashes=new string[0],Transform=input=>RepairEngine.RepairXml(
                    RepairEngine.RepairXml(input,
                        "<ItemVisuals>\r\n    <ResourcesPrefabPath>Assets/_Prefabs/_ItemsAssets/"
                        + "3000000_Armors/3100201_KintsugiArmorHelmLegacy_v</ResourcesPrefabPath>\r\n"
                        + "    <Prefab_SLPack>Release</Prefab_SLPack>\r\n    <Prefab_AssetBundle />\r\n"
                        + "    <Prefab_Name>-1969_Candle Greathelm</Prefab_Name>\r\n    <Position>\r\n      "
                        + "<x>0</x>\r\n      <y>0</y>\r\n      <z>0</z>\r\n    </Position>\r\n    <Rotation>\r\n      "
                        + "<x>-0</x>\r\n      <y>0</y>\r\n      <z>0</z>\r\n    </Rotation>\r\n    <Scale>\r\n      "
                        + "<x>1</x>\r\n      <y>1</y>\r\n      <z>1</z>\r\n    </Scale>\r\n    "
                        + "<PositionOffset xsi:nil=\"true\" />\r\n    <RotationOffset xsi:nil=\"true\" />\r\n  "
                        + "</ItemVisuals>",
                        "<ItemVisuals>\r\n    <ResourcesPrefabPath>Assets/_Prefabs/_ItemsAssets/"
                        + "3000000_Armors/3100201_KintsugiArmorHelmLegacy_v</ResourcesPrefabPath>\r\n"
                        + "    <Prefab_SLPack />\r\n    <Prefab_AssetBundle />\r\n"
                        + "    <Prefab_Name>-1969_Candle Greathelm</Prefab_Name>\r\n    <Position>\r\n      "
                        + "<x>0</x>\r\n      <y>0</y>\r\n      <z>0</z>\r\n    </Position>\r\n    <Rotation>\r\n      "
                        + "<x>-0</x>\r\n      <y>0</y>\r\n      <z>0</z>\r\n    </Rotation>\r\n    <Scale>\r\n      "
                        + "<x>1</x>\r\n      <y>1</y>\r\n      <z>1</z>\r\n    </Scale>\r\n    "
                        + "<PositionOffset xsi:nil=\"true\" />\r\n    <RotationOffset xsi:nil=\"true\" />\r\n  "
                        + "</ItemVisuals>"),"<SpecialItemVisuals xsi:type=\"SL_ArmorVisuals\">\r\n    "
                        + "<ResourcesPrefabPath>Assets/_Prefabs/_ItemsAssets/3000000_Armors/"
                        + "3100201_KintsugiArmorHelmLegacy_e_v</ResourcesPrefabPath>\r\n"
                        + "    <Prefab_SLPack>Release</Prefab_SLPack>\r\n    <Prefab_AssetBundle />\r\n"
                        + "    <Prefab_Name>-1969_Candle Greathelm</Prefab_Name>\r\n    <Position>\r\n      "
                        + "<x>0</x>\r\n      <y>0</y>\r\n      <z>0</z>\r\n    </Position>\r\n    <Rotation>\r\n      "
                        + "<x>-7.01670955E-15</x>\r\n      <y>180</y>\r\n      <z>-7.01670955E-15</z>\r\n    "
                        + "</Rotation>\r\n    <Scale>\r\n      <x>1</x>\r\n      <y>1</y>\r\n      <z>1</z>\r\n    "
                        + "</Scale>\r\n    <PositionOffset xsi:nil=\"true\" />\r\n    <RotationOffset xsi:nil=\"true\" />\r\n    "
                        + "<HideFace>true</HideFace>\r\n    <HideHair>true</HideHair>\r\n  </SpecialItemVisuals>",
                        "<SpecialItemVisuals xsi:type=\"SL_ArmorVisuals\">\r\n    "
                        + "<ResourcesPrefabPath>Assets/_Prefabs/_ItemsAssets/3000000_Armors/"
                        + "3100201_KintsugiArmorHelmLegacy_e_v</ResourcesPrefabPath>\r\n"
                        + "    <Prefab_SLPack />\r\n    <Prefab_AssetBundle />\r\n"
                        + "    <Prefab_Name>-1969_Candle Greathelm</Prefab_Name>\r\n    <Position>\r\n      "
                        + "<x>0</x>\r\n      <y>0</y>\r\n      <z>0</z>\r\n    </Position>\r\n    <Rotation>\r\n      "
                        + "<x>-7.01670955E-15</x>\r\n      <y>180</y>\r\n      <z>-7.01670955E-15</z>\r\n    "
                        + "</Rotation>\r\n    <Scale>\r\n      <x>1</x>\r\n      <y>1</y>\r\n      <z>1</z>\r\n    "
                        + "</Scale>\r\n    <PositionOffset xsi:nil=\"true\" />\r\n    <RotationOffset xsi:nil=\"true\" />\r\n    "
                        + "<HideFace>true</HideFace>\r\n    <HideHair>true</HideHair>\r\n  "
                        + "</SpecialItemVisuals>")},
            new RepairRule{Id="champions-visual-1958",
                FileName="-1958_The Saints Window.xml",
                OriginalHash="c9253ae2b50659b7e2911885c33dea9aae349360a883de5850ff414b7872f9d9",
                RepairedHash="c2bafea9302e480a162496be8a6e7837bda23847ca81c49d8995a22eb1f9ef38",
                UpgradeHashes=new string[0],Transform=input=>RepairEngine.RepairXml(input,
                    "<ItemVisuals>\r\n    <ResourcesPrefabPath>Assets/_Prefabs/_ItemsAssets/"
                    + "2000000_Weapons/_WeaponDLC2/2300300_ForgedGlassShield_v</ResourcesPrefabPath>\r\n"
                    + "    <Prefab_SLPack>Release</Prefab_SLPack>\r\n    <Prefab_AssetBundle />\r\n"
                    + "    <Prefab_Name>-1966_The Saints Window</Prefab_Name>\r\n    "
                    + "<Position xsi:nil=\"true\" />\r\n    <Rotation xsi:nil=\"true\" />\r\n    "
                    + "<Scale xsi:nil=\"true\" />\r\n    <PositionOffset xsi:nil=\"true\" />\r\n    "
                    + "<RotationOffset xsi:nil=\"true\" />\r\n  </ItemVisuals>",
                    "<ItemVisuals>\r\n    <ResourcesPrefabPath>Assets/_Prefabs/_ItemsAssets/"
                    + "2000000_Weapons/_WeaponDLC2/2300300_ForgedGlassShield_v</ResourcesPrefabPath>\r\n"
                    + "    <Prefab_SLPack />\r\n    <Prefab_AssetBundle />\r\n"
                    + "    <Prefab_Name>-1966_The Saints Window</Prefab_Name>\r\n    "
                    + "<Position xsi:nil=\"true\" />\r\n    <Rotation xsi:nil=\"true\" />\r\n    "
                    + "<Scale xsi:nil=\"true\" />\r\n    <PositionOffset xsi:nil=\"true\" />\r\n    "
                    + "<RotationOffset xsi:nil=\"true\" />\r\n  </ItemVisuals>")},
            new RepairRule{Id="champions-visual-1959",FileName="-1959_The Written Purpose.xml",
                OriginalHash="429686bec4bae3085c86909e9289e498d599999980347c99bf5307b347db348e",
                RepairedHash="e69b4f56f196cb4bf5c6394690605799e24e9ab4c869a04f5aa492c6a88a3556",
                UpgradeHashes=new string[0],Transform=input=>RepairEngine.RepairXml(input,
                    "<ItemVisuals>\r\n    <ResourcesPrefabPath>Assets/_Prefabs/_ItemsAssets/"
                    + "5000000_Others/5100000_Trinkets/5100500_BookLexicon_v</ResourcesPrefabPath>\r\n"
                    + "    <Prefab_SLPack>Release</Prefab_SLPack>\r\n    <Prefab_AssetBundle />\r\n"
                    + "    <Prefab_Name>-1967_The Written Purpose</Prefab_Name>\r\n    <Position>\r\n      "
                    + "<x>0.073</x>\r\n      <y>-0.015</y>\r\n      <z>0.094</z>\r\n    </Position>\r\n    <Rotation>\r\n      "
                    + "<x>67.56058</x>\r\n      <y>138.624161</y>\r\n      <z>119.654831</z>\r\n    </Rotation>\r\n    "
                    + "<Scale>\r\n      <x>1</x>\r\n      <y>1</y>\r\n      <z>1</z>\r\n    </Scale>\r\n    "
                    + "<PositionOffset xsi:nil=\"true\" />\r\n    <RotationOffset xsi:nil=\"true\" />\r\n  "
                    + "</ItemVisuals>",
                    "<ItemVisuals>\r\n    <ResourcesPrefabPath>Assets/_Prefabs/_ItemsAssets/"
                    + "5000000_Others/5100000_Trinkets/5100500_BookLexicon_v</ResourcesPrefabPath>\r\n"
                    + "    <Prefab_SLPack />\r\n    <Prefab_AssetBundle />\r\n"
                    + "    <Prefab_Name>-1967_The Written Purpose</Prefab_Name>\r\n    <Position>\r\n      "
                    + "<x>0.073</x>\r\n      <y>-0.015</y>\r\n      <z>0.094</z>\r\n    </Position>\r\n    <Rotation>\r\n      "
                    + "<x>67.56058</x>\r\n      <y>138.624161</y>\r\n      <z>119.654831</z>\r\n    </Rotation>\r\n    "
                    + "<Scale>\r\n      <x>1</x>\r\n      <y>1</y>\r\n      <z>1</z>\r\n    </Scale>\r\n    "
                    + "<PositionOffset xsi:nil=\"true\" />\r\n    <RotationOffset xsi:nil=\"true\" />\r\n  "
                    + "</ItemVisuals>")},
            new RepairRule{Id="champions-visual-1964",FileName="-1964_Elatt's Visage.xml",
                OriginalHash="e021b01a8821972f33bb96f13238ea55b7070f98da0c77540d5b1d81df1a7774",
                RepairedHash="dff4a97af0c6bf09a2e4dfa026b344e1f6efce7d08e35fc1f5752c9ad1963b9e",
                UpgradeHashes=new string[0],Transform=input=>RepairEngine.RepairXml(
                    RepairEngine.RepairXml(input,
                        "<ItemVisuals>\r\n    <ResourcesPrefabPath>Assets/_Prefabs/_ItemsAssets/"
                        + "3000000_Armors/3100201_KintsugiArmorHelmLegacy_v</ResourcesPrefabPath>\r\n"
                        + "    <Prefab_SLPack>Release</Prefab_SLPack>\r\n    <Prefab_AssetBundle />\r\n"
                        + "    <Prefab_Name>-1969_Candle Greathelm</Prefab_Name>\r\n    <Position>\r\n      "
                        + "<x>0</x>\r\n      <y>0</y>\r\n      <z>0</z>\r\n    </Position>\r\n    <Rotation>\r\n      "
                        + "<x>-0</x>\r\n      <y>0</y>\r\n      <z>0</z>\r\n    </Rotation>\r\n    <Scale>\r\n      "
                        + "<x>1</x>\r\n      <y>1</y>\r\n      <z>1</z>\r\n    </Scale>\r\n    "
                        + "<PositionOffset xsi:nil=\"true\" />\r\n    <RotationOffset xsi:nil=\"true\" />\r\n  "
                        + "</ItemVisuals>",
                        "<ItemVisuals>\r\n    <ResourcesPrefabPath>Assets/_Prefabs/_ItemsAssets/"
                        + "3000000_Armors/3100201_KintsugiArmorHelmLegacy_v</ResourcesPrefabPath>\r\n"
                        + "    <Prefab_SLPack />\r\n    <Prefab_AssetBundle />\r\n"
                        + "    <Prefab_Name>-1969_Candle Greathelm</Prefab_Name>\r\n    <Position>\r\n      "
                        + "<x>0</x>\r\n      <y>0</y>\r\n      <z>0</z>\r\n    </Position>\r\n    <Rotation>\r\n      "
                        + "<x>-0</x>\r\n      <y>0</y>\r\n      <z>0</z>\r\n    </Rotation>\r\n    <Scale>\r\n      "
                        + "<x>1</x>\r\n      <y>1</y>\r\n      <z>1</z>\r\n    </Scale>\r\n    "
                        + "<PositionOffset xsi:nil=\"true\" />\r\n    <RotationOffset xsi:nil=\"true\" />\r\n  "
                        + "</ItemVisuals>"),
                    "<SpecialItemVisuals xsi:type=\"SL_ArmorVisuals\">\r\n    "
                    + "<ResourcesPrefabPath>Assets/_Prefabs/_ItemsAssets/3000000_Armors/"
                    + "3100201_KintsugiArmorHelmLegacy_e_v</ResourcesPrefabPath>\r\n"
                    + "    <Prefab_SLPack>Release</Prefab_SLPack>\r\n    <Prefab_AssetBundle />\r\n"
                    + "    <Prefab_Name>-1969_Candle Greathelm</Prefab_Name>\r\n    <Position>\r\n      "
                    + "<x>0</x>\r\n      <y>0</y>\r\n      <z>0</z>\r\n    </Position>\r\n    <Rotation>\r\n      "
                    + "<x>-7.01670955E-15</x>\r\n      <y>180</y>\r\n      <z>-7.01670955E-15</z>\r\n    "
                    + "</Rotation>\r\n    <Scale>\r\n      <x>1</x>\r\n      <y>1</y>\r\n      <z>1</z>\r\n    "
                    + "</Scale>\r\n    <PositionOffset xsi:nil=\"true\" />\r\n    <RotationOffset xsi:nil=\"true\" />\r\n    "
                    + "<HideFace>true</HideFace>\r\n    <HideHair>true</HideHair>\r\n  </SpecialItemVisuals>",
                    "<SpecialItemVisuals xsi:type=\"SL_ArmorVisuals\">\r\n    "
                    + "<ResourcesPrefabPath>Assets/_Prefabs/_ItemsAssets/3000000_Armors/"
                    + "3100201_KintsugiArmorHelmLegacy_e_v</ResourcesPrefabPath>\r\n"
                    + "    <Prefab_SLPack />\r\n    <Prefab_AssetBundle />\r\n"
                    + "    <Prefab_Name>-1969_Candle Greathelm</Prefab_Name>\r\n    <Position>\r\n      "
                    + "<x>0</x>\r\n      <y>0</y>\r\n      <z>0</z>\r\n    </Position>\r\n    <Rotation>\r\n      "
                    + "<x>-7.01670955E-15</x>\r\n      <y>180</y>\r\n      <z>-7.01670955E-15</z>\r\n    "
                    + "</Rotation>\r\n    <Scale>\r\n      <x>1</x>\r\n      <y>1</y>\r\n      <z>1</z>\r\n    "
                    + "</Scale>\r\n    <PositionOffset xsi:nil=\"true\" />\r\n    <RotationOffset xsi:nil=\"true\" />\r\n    "
                    + "<HideFace>true</HideFace>\r\n    <HideHair>true</HideHair>\r\n  "
                    + "</SpecialItemVisuals>")},
            new RepairRule{Id="champions-visual-1966",FileName="-1966_Oathbound Sabatons.xml",
                OriginalHash="38a739b1074a428f60c94127e834837d381994361cdf148746008cef343fea20",
                RepairedHash="37474c47ccb0aef6c7a1f071959b40cbf880ae841d33d37ae57a975c9ded6acb",
                UpgradeHashes=new string[0],Transform=input=>RepairEngine.RepairXml(
                    RepairEngine.RepairXml(input,
                        "<ItemVisuals>\r\n    <ResourcesPrefabPath>Assets/_Prefabs/_ItemsAssets/"
                        + "3000000_Armors/3100272_KintsugiArmorBootsLegacy_v</ResourcesPrefabPath>\r\n"
                        + "    <Prefab_SLPack>Release</Prefab_SLPack>\r\n    <Prefab_AssetBundle />\r\n"
                        + "    <Prefab_Name>9210004_Candle Sabatons</Prefab_Name>\r\n    <Position>\r\n      "
                        + "<x>0</x>\r\n      <y>0</y>\r\n      <z>0</z>\r\n    </Position>\r\n    <Rotation>\r\n      "
                        + "<x>-0</x>\r\n      <y>0</y>\r\n      <z>0</z>\r\n    </Rotation>\r\n    <Scale>\r\n      "
                        + "<x>1</x>\r\n      <y>1</y>\r\n      <z>1</z>\r\n    </Scale>\r\n    "
                        + "<PositionOffset xsi:nil=\"true\" />\r\n    <RotationOffset xsi:nil=\"true\" />\r\n  "
                        + "</ItemVisuals>",
                        "<ItemVisuals>\r\n    <ResourcesPrefabPath />\r\n    <Prefab_SLPack />\r\n    "
                        + "<Prefab_AssetBundle />\r\n    <Prefab_Name>9210004_Candle Sabatons</Prefab_Name>\r\n    "
                        + "<Position>\r\n      <x>0</x>\r\n      <y>0</y>\r\n      <z>0</z>\r\n    "
                        + "</Position>\r\n    <Rotation>\r\n      <x>-0</x>\r\n      <y>0</y>\r\n      <z>0</z>\r\n    "
                        + "</Rotation>\r\n    <Scale>\r\n      <x>1</x>\r\n      <y>1</y>\r\n      <z>1</z>\r\n    "
                        + "</Scale>\r\n    <PositionOffset xsi:nil=\"true\" />\r\n    <RotationOffset xsi:nil=\"true\" />\r\n  "
                        + "</ItemVisuals>"),
                    "<SpecialItemVisuals xsi:type=\"SL_ArmorVisuals\">\r\n    "
                    + "<ResourcesPrefabPath>Assets/_Prefabs/_ItemsAssets/3000000_Armors/"
                    + "3100272_KintsugiArmorBootsLegacy_e_v</ResourcesPrefabPath>\r\n"
                    + "    <Prefab_SLPack>Release</Prefab_SLPack>\r\n    <Prefab_AssetBundle />\r\n"
                    + "    <Prefab_Name>9210004_Candle Sabatons</Prefab_Name>\r\n    <Position>\r\n      "
                    + "<x>0</x>\r\n      <y>0</y>\r\n      <z>0</z>\r\n    </Position>\r\n    <Rotation>\r\n      "
                    + "<x>-7.01670955E-15</x>\r\n      <y>180</y>\r\n      <z>-7.01670955E-15</z>\r\n    "
                    + "</Rotation>\r\n    <Scale>\r\n      <x>1</x>\r\n      <y>1</y>\r\n      <z>1</z>\r\n    "
                    + "</Scale>\r\n    <PositionOffset xsi:nil=\"true\" />\r\n    <RotationOffset xsi:nil=\"true\" />\r\n    "
                    + "<HideFace>false</HideFace>\r\n    <HideHair>false</HideHair>\r\n  </SpecialItemVisuals>",
                    "<SpecialItemVisuals xsi:type=\"SL_ArmorVisuals\">\r\n    "
                    + "<ResourcesPrefabPath />\r\n    <Prefab_SLPack />\r\n    <Prefab_AssetBundle />\r\n    "
                    + "<Prefab_Name>9210004_Candle Sabatons</Prefab_Name>\r\n    <Position>\r\n      "
                    + "<x>0</x>\r\n      <y>0</y>\r\n      <z>0</z>\r\n    </Position>\r\n    <Rotation>\r\n      "
                    + "<x>-7.01670955E-15</x>\r\n      <y>180</y>\r\n      <z>-7.01670955E-15</z>\r\n    "
                    + "</Rotation>\r\n    <Scale>\r\n      <x>1</x>\r\n      <y>1</y>\r\n      <z>1</z>\r\n    "
                    + "</Scale>\r\n    <PositionOffset xsi:nil=\"true\" />\r\n    <RotationOffset xsi:nil=\"true\" />\r\n    "
                    + "<HideFace>false</HideFace>\r\n    <HideHair>false</HideHair>\r\n  "
                    + "</SpecialItemVisuals>")},
            new RepairRule{Id="champions-visual-1967",FileName="-1967_Oathbound Chestplate.xml",
                OriginalHash="f36d2aecf7d42eaac3a3fcede5514b8e5d907ccdb074f400955e817f92fdb85c",
                RepairedHash="ba74e5172a3ae5b33ce1ce642d4573b81985c5d9838581f1bcc5b76e9a7d1dca",
                UpgradeHashes=new string[0],Transform=input=>RepairEngine.RepairXml(
                    RepairEngine.RepairXml(input,
                        "<ItemVisuals>\r\n    <ResourcesPrefabPath>Assets/_Prefabs/_ItemsAssets/"
                        + "3000000_Armors/3100060_PalladiumArmor_v</ResourcesPrefabPath>\r\n"
                        + "    <Prefab_SLPack>Release</Prefab_SLPack>\r\n    <Prefab_AssetBundle />\r\n"
                        + "    <Prefab_Name>9210003_Candle Breastplate</Prefab_Name>\r\n    <Position>\r\n      "
                        + "<x>0</x>\r\n      <y>0</y>\r\n      <z>0</z>\r\n    </Position>\r\n    <Rotation>\r\n      "
                        + "<x>-0</x>\r\n      <y>0</y>\r\n      <z>0</z>\r\n    </Rotation>\r\n    <Scale>\r\n      "
                        + "<x>1</x>\r\n      <y>1</y>\r\n      <z>1</z>\r\n    </Scale>\r\n    "
                        + "<PositionOffset xsi:nil=\"true\" />\r\n    <RotationOffset xsi:nil=\"true\" />\r\n  "
                        + "</ItemVisuals>",
                        "<ItemVisuals>\r\n    <ResourcesPrefabPath>Assets/_Prefabs/_ItemsAssets/"
                        + "3000000_Armors/3100060_PalladiumArmor_v</ResourcesPrefabPath>\r\n"
                        + "    <Prefab_SLPack />\r\n    <Prefab_AssetBundle />\r\n"
                        + "    <Prefab_Name>9210003_Candle Breastplate</Prefab_Name>\r\n    <Position>\r\n      "
                        + "<x>0</x>\r\n      <y>0</y>\r\n      <z>0</z>\r\n    </Position>\r\n    <Rotation>\r\n      "
                        + "<x>-0</x>\r\n      <y>0</y>\r\n      <z>0</z>\r\n    </Rotation>\r\n    <Scale>\r\n      "
                        + "<x>1</x>\r\n      <y>1</y>\r\n      <z>1</z>\r\n    </Scale>\r\n    "
                        + "<PositionOffset xsi:nil=\"true\" />\r\n    <RotationOffset xsi:nil=\"true\" />\r\n  "
                        + "</ItemVisuals>"),"<SpecialItemVisuals xsi:type=\"SL_ArmorVisuals\">\r\n    "
                        + "<ResourcesPrefabPath>Assets/_Prefabs/_ItemsAssets/3000000_Armors/"
                        + "3100060_PalladiumArmor_e_v</ResourcesPrefabPath>\r\n"
                        + "    <Prefab_SLPack>Release</Prefab_SLPack>\r\n    <Prefab_AssetBundle />\r\n"
                        + "    <Prefab_Name>9210003_Candle Breastplate</Prefab_Name>\r\n    <Position>\r\n      "
                        + "<x>0</x>\r\n      <y>0</y>\r\n      <z>0</z>\r\n    </Position>\r\n    <Rotation>\r\n      "
                        + "<x>-7.01670955E-15</x>\r\n      <y>180</y>\r\n      <z>-7.01670955E-15</z>\r\n    "
                        + "</Rotation>\r\n    <Scale>\r\n      <x>1</x>\r\n      <y>1</y>\r\n      <z>1</z>\r\n    "
                        + "</Scale>\r\n    <PositionOffset xsi:nil=\"true\" />\r\n    <RotationOffset xsi:nil=\"true\" />\r\n    "
                        + "<HideFace>false</HideFace>\r\n    <HideHair>false</HideHair>\r\n  </SpecialItemVisuals>",
                        "<SpecialItemVisuals xsi:type=\"SL_ArmorVisuals\">\r\n    "
                        + "<ResourcesPrefabPath>Assets/_Prefabs/_ItemsAssets/3000000_Armors/"
                        + "3100060_PalladiumArmor_e_v</ResourcesPrefabPath>\r\n"
                        + "    <Prefab_SLPack />\r\n    <Prefab_AssetBundle />\r\n"
                        + "    <Prefab_Name>9210003_Candle Breastplate</Prefab_Name>\r\n    <Position>\r\n      "
                        + "<x>0</x>\r\n      <y>0</y>\r\n      <z>0</z>\r\n    </Position>\r\n    <Rotation>\r\n      "
                        + "<x>-7.01670955E-15</x>\r\n      <y>180</y>\r\n      <z>-7.01670955E-15</z>\r\n    "
                        + "</Rotation>\r\n    <Scale>\r\n      <x>1</x>\r\n      <y>1</y>\r\n      <z>1</z>\r\n    "
                        + "</Scale>\r\n    <PositionOffset xsi:nil=\"true\" />\r\n    <RotationOffset xsi:nil=\"true\" />\r\n    "
                        + "<HideFace>false</HideFace>\r\n    <HideHair>false</HideHair>\r\n  "
                        + "</SpecialItemVisuals>")},
            new RepairRule{Id="champions-visual-1968",FileName="-1968_Candle Robes.xml",
                OriginalHash="f42a228e51fb1deee2e68a1fff7923fa0d255c419b893393f70c73c7d4cf0a87",
                RepairedHash="1d5495f18151e6d1471688985d3fe5f81497b00182a9c8a3dee13d4936b9c320",
                UpgradeHashes=new string[0],Transform=input=>RepairEngine.RepairXml(input,
                    "<SpecialItemVisuals xsi:type=\"SL_ArmorVisuals\">\r\n    <ResourcesPrefabPath>"
                    + "Assets/_Prefabs/_ItemsAssets/3000000_Armors/3300130_CalixaArmor_e_v</ResourcesPrefabPath>\r\n"
                    + "    <Prefab_SLPack>Release</Prefab_SLPack>\r\n    <Prefab_AssetBundle />\r\n"
                    + "    <Prefab_Name>9210001_Candle Robes</Prefab_Name>\r\n    <Position>\r\n      "
                    + "<x>0</x>\r\n      <y>0</y>\r\n      <z>0</z>\r\n    </Position>\r\n    <Rotation>\r\n      "
                    + "<x>-7.01670955E-15</x>\r\n      <y>180</y>\r\n      <z>-7.01670955E-15</z>\r\n    </Rotation>\r\n    "
                    + "<Scale>\r\n      <x>1</x>\r\n      <y>1</y>\r\n      <z>1</z>\r\n    </Scale>\r\n    "
                    + "<PositionOffset xsi:nil=\"true\" />\r\n    <RotationOffset xsi:nil=\"true\" />\r\n    "
                    + "<HideFace>false</HideFace>\r\n    <HideHair>false</HideHair>\r\n  </SpecialItemVisuals>",
                    "<SpecialItemVisuals xsi:type=\"SL_ArmorVisuals\">\r\n    <ResourcesPrefabPath>"
                    + "Assets/_Prefabs/_ItemsAssets/3000000_Armors/3300130_CalixaArmor_e_v</ResourcesPrefabPath>\r\n"
                    + "    <Prefab_SLPack />\r\n    <Prefab_AssetBundle />\r\n"
                    + "    <Prefab_Name>9210001_Candle Robes</Prefab_Name>\r\n    <Position>\r\n      "
                    + "<x>0</x>\r\n      <y>0</y>\r\n      <z>0</z>\r\n    </Position>\r\n    <Rotation>\r\n      "
                    + "<x>-7.01670955E-15</x>\r\n      <y>180</y>\r\n      <z>-7.01670955E-15</z>\r\n    </Rotation>\r\n    "
                    + "<Scale>\r\n      <x>1</x>\r\n      <y>1</y>\r\n      <z>1</z>\r\n    </Scale>\r\n    "
                    + "<PositionOffset xsi:nil=\"true\" />\r\n    <RotationOffset xsi:nil=\"true\" />\r\n    "
                    + "<HideFace>false</HideFace>\r\n    <HideHair>false</HideHair>\r\n  "
                    + "</SpecialItemVisuals>")},
            new RepairRule{Id="classfixes-obsolete-cleanup",FileName="-35087_Reset Custom Passives.xml",
                OriginalHash="698cfde73a1ed3699efc20bb01905bf4df13b3ab9ed186b3b0d304a8020ed4b5",
                RepairedHash="18eb465622654a3a63aa32a286398cc5cfb60fbcea8786b3196eb81e110078db",
                UpgradeHashes=new string[0],Transform=input=>RepairEngine.RepairXml(input,
                    "<SL_Effect xsi:type=\"SL_RemoveStatusEffect\">\r\n          <Delay>0</Delay>\r\n"
                    + "          <SyncType>OwnerSync</SyncType>\r\n"
                    + "          <OverrideCategory>None</OverrideCategory>\r\n          "
                    + "<CleanseType>StatusSpecific</CleanseType>\r\n"
                    + "          <SelectorValue>CallElements</SelectorValue>\r\n        </SL_Effect>","")},
            new RepairRule{Id="base-damage-preview",FileName="BaseDamageModifiers.dll",
                OriginalHash="7c9148627e945a89b2a72104d45713899b9df4e359d067e544754d0a4ba30773",
                RepairedHash="18f16320d9213412244e97bff01ceb86866d9311449aed2979906b22956e9f28",
                UpgradeHashes=new string[0],Transform=input=>AssemblyRepairs.Repair(input,"base-damage-preview")},
            new RepairRule{Id="champions-vigil-effect",FileName="Outward_Champions_of_Elatt.dll",
                OriginalHash="f65129f3a639a3f439d4e7c17b90a91b8a61553e1d0dafa4896c5d89b3584dd8",
                RepairedHash="2a50e742d0eee9aeec686ac768b3ca1ea2828376477d7e9dd83e84739a03d895",
                UpgradeHashes=new string[0],Transform=input=>AssemblyRepairs.Repair(input,"champions-vigil-effect")},
            new RepairRule{Id="mendicants-perfect-self",FileName="Perfect Self.xml",
                OriginalHash="d0369c533ad8214ec9908b449d057db9b6aa98e9836359339b99a075acf37108",
                RepairedHash="01ba3c74be53459f5071b1921cd813f1cd6d2e20acbebbdb77caffd1fb5e038d",
                UpgradeHashes=new string[0],Transform=input=>RepairEngine.RepairXml(
                    RepairEngine.RepairXml(input,"<Stat_Tag>FoodDepletedRate</Stat_Tag>",
                        "<Stat_Tag>FoodDepleteRate</Stat_Tag>"),
                    "<Stat_Tag>FoodDepleteRate</Stat_Tag>\r\n          "
                    + "<AffectQuantity>-50</AffectQuantity>\r\n          <IsModifier>false</IsModifier>",
                    "<Stat_Tag>FoodDepleteRate</Stat_Tag>\r\n          "
                    + "<AffectQuantity>-50</AffectQuantity>\r\n          <IsModifier>true</IsModifier>")},
            new RepairRule{Id="mendicants-clarity-mana",FileName="Speed Up.xml",
                OriginalHash="bccd3b3c0be54eb946a91a160d93ae1964e4e68c53cb721d2d0c531eaeef0e78",
                RepairedHash="8e5402811012c12b61077ca737cf1ccf481d122b1c424292a67037ce30cfe7c4",
                UpgradeHashes=new []{"349790b0ea0c719e4936c8b0b0ed6bd3c6bf8706ffc3619aeaaf0314cf3d789d"},
                Transform=input=>RepairEngine.RepairXml(input,
                    RepairEngine.Hash(input)=="bccd3b3c0be54eb946a91a160d93ae1964e4e68c53cb721d2d0c531eaeef0e78"
                        ? "<Stat_Tag />\r\n          <AffectQuantity>0</AffectQuantity>\r\n"
                          + "          <IsModifier>false</IsModifier>"
                        : "<Stat_Tag>ManaCostReduction</Stat_Tag>\r\n          "
                          + "<AffectQuantity>10</AffectQuantity>\r\n          <IsModifier>true</IsModifier>",
                    "<Stat_Tag>ManaUse</Stat_Tag>\r\n          "
                    + "<AffectQuantity>-10</AffectQuantity>\r\n          <IsModifier>true</IsModifier>")},
            new RepairRule{Id="poison-arrow-recipe-drop",FileName="Dropper.Recipe_Poison_arrow.xml",
                OriginalHash="ac42571eeaca5c9811e98cdc0076e486d7b16ce8609adb974e383fcd39701587",
                RepairedHash="be7695fd1cfbe8efa2e99a7fe6af33697615e5fddf4dd1489c6f69a2b1ff1cf1",
                UpgradeHashes=new string[0],Transform=input=>RepairEngine.RepairXml(input,
                    "<DroppedItemID>5200479</DroppedItemID>","<DroppedItemID>5700479</DroppedItemID>")},
            new RepairRule{Id="massa-alba-status-selectors",FileName="-37015_Massa Alba.xml",
                OriginalHash=OriginalMassaAlba,UpgradeHashes=new []{
                    "c397b7c23f75045afd744fa353e87f77faa406c436246441f4d1a08ac44298b3"},
                RepairedHash="37f34d88d00b79ec48eaf7cb3f8c1d8ab54ec2780389c267bb9dd7a103c85a77",
                Transform=RepairMassaAlba},
            new RepairRule{Id="warlock-aura-mana-cost",PackageDirectory="Brightvale-Warlock_Skill_Tree",
                FileName="Aura of Despair.xml",
                OriginalHash="35b931523442715a3555bea2c2d0a9a9f6c2dc988e84dcdee8d64e6f8822015e",
                RepairedHash="6edb2a41881d1c653065f7b7dd0df9c14c52fdb4dc432afe37b48acdedb4dc0c",
                Transform=input=>RepairEngine.RepairXml(
                    RepairEngine.RepairXml(input,"<AffectQuantity>-2</AffectQuantity>",
                        "<AffectQuantity>2</AffectQuantity>"),
                    "Inflicts Frayed overtime.","Builds up Frayed and consumes 2 mana per second.")},
            new RepairRule{Id="warlock-aura-mana-description",
                PackageDirectory="Brightvale-Warlock_Skill_Tree",
                FileName="Shroud of Despair.xml",
                OriginalHash="00e80bc9341f62406b868bcbde53aaf5606965daa287bc92f336b7be50fbe390",
                RepairedHash="ed14471db0b942793f94639db5e869a04de6d816b06ea70b92c711503d0e943c",
                Transform=input=>RepairEngine.RepairXml(input,
                    "Unlocks casting of Severance &amp; Gravemist.",
                    "Consumes 2 mana per second. Unlocks casting of Severance &amp; Gravemist.")},
            new RepairRule{Id="warlock-devour-soul-damage-tiers",
                PackageDirectory="Brightvale-Warlock_Skill_Tree",FileName="Devour Soul.xml",
                OriginalHash="4c5a9b6b47602982d6a5f0220065f39e4a9bea2cd94459ae26db059657b912eb",
                UpgradeHashes=new []{"4532537b20459446bf83cd6ca12763c9ad3982f17f2475c5ed1032d83c9ca87f",
                    "5799a2d80ee624e7bfff5d757ec909747294934f049942ab1aecb8cc37fab8cc",
                    "14eea03d32168d09fa449de788c123307995e17157b92037aae7bf8e47246dcc"},
                RepairedHash="0aa91db9334d03b220a6090745a5a7f8c1a6f2e885a1437a3a00c749bc63c0d8",
                Transform=WarlockDevourSoulBalance.RepairSkill},
            new RepairRule{Id="warlock-frayed-description",
                PackageDirectory="Brightvale-Warlock_Skill_Tree",FileName="Frayed.xml",
                OriginalHash="48c8885a48061aa6308a7866f2a164b68719c9d479c699b7a76638a61e3bb8e0",
                RepairedHash="7117c3d9fa7e6d6b15d4c50b3fd43b0ca5359dcadc3b6ac5b723b0d289d1cbda",
                Transform=input=>RepairEngine.RepairXml(input,
                    "Can be killed instantly by Devour Soul.",
                    "Takes extra Decay damage from Devour Soul.")},
            new RepairRule{Id="alchemist-lamp-spawn-identity",FileName="LampScenery.xml",
                OriginalHash="bf81913563c18c0e49af9bee2900ba5b355deabe09216f98c37e5792d1e22a9d",
                RepairedHash="0d9c10342fffc5a750d27f9389864cf087c17b639390bbf1932cca0745302f2b",
                Transform=input=>RepairEngine.RepairXml(input,"  <ItemID>5100110</ItemID>",
                    "  <IdentifierName>Quillmark.Abrassar.LampScenery</IdentifierName>\r\n  <ItemID>5100110</ItemID>")},
            new RepairRule{Id="bound-normal-audio-activation",FileName="BoundNormal.xml",
                OriginalHash="87bf31b3e8c965ebdc98f88734aceddf5d36f80f95d35fd8ecf8dcf1dad2cbb4",
                RepairedHash="a3f57d6123a2e3b3b1b980a5c998924cc2bcadf62a32a9fad8b2678a9fabd2db",
                Transform=input=>RepairEngine.RepairXml(input,
                    "<TransformName>EffectsVisual</TransformName>",
                    "<TransformName>ActivationEffectsVisual</TransformName>")},
            BombSigil("4600010_Oil Bomb.xml",
                "908b872a88cd3ff876232e53cc0ffe7e8ab5232fc34dad8a77863d0d8abafa1a",
                "7ad70380b7a05213e82fbd3ada26df137a3387630a80c0fee186adf29980e567"),
            BombSigil("4600020_Fragment Bomb.xml",
                "600241d066af195ad6edacf9df411b3ec6bdb00f4f4b151381f687df004bdd17",
                "65e88118fd68855a030b71cfd0727feccc4f55df5ac9ffbcda9aeaf38df1645e"),
            BombSigil("4600040_Spark Bomb.xml",
                "f2a18c6cd01c5391565c06f699e2d81c118e9157f5b7dd8864c6be5ce998d71b",
                "5509674fb1d57b5ad355c9c59b44359f8141cbd1497f6c984c48202276108f05"),
            BombSigil("4600050_Toxin Bomb.xml",
                "b53331e50a81d871c1d3849792e21029bc44c0c3cd3567adf3fda88d21cd6258",
                "7f9877a7297697a65198eb53a0b5066735f6134a67d410defab1a95cdfebe648"),
            BombSigil("4600060_Nerve Bomb.xml",
                "21142ebf8de4ac658be7a5ff44c8c397b76fbf5b7d65d0df7c1bceecd28590c1",
                "b9f69293bc460e799b37c1a62f21002d5add8f69c9838949f7b5045890f84a02"),
            new RepairRule{Id="alchemist-idle-cierzo",FileName="Visiting_Alchemist.xml",
                OriginalHash="3b5f6066c930e1cb47c8d43d5a2c8c00b31a5a9b8606576f462fde23a805a647",
                RepairedHash="6d6953bb47ea1a3943a7466fcf72ff791f9e04523c1f63a38e2d7ee4a35457b1",
                Transform=input=>RepairEngine.RepairXml(input,
                    "<StartingPose>IdleAlternate</StartingPose>","<StartingPose>NONE</StartingPose>")},
            new RepairRule{Id="alchemist-idle-berg",FileName="Wandering_Alchemist.xml",
                OriginalHash="3f1887275bfa1b8689b58067f5d2052b87e1c3d0a762f84a7dcb0152eaa3ba32",
                RepairedHash="ca4cd0f9ae9728ea214a1f5b0d589027fa4ce04620feabc528434fa43a702fd7",
                UpgradeHashes=new []{"1fa5deeeaffe0787e784a8470546fdf01fb0f8e7cdee756b0020e484e5851f87"},
                Transform=input=>RepairEngine.RepairXml(
                    RepairEngine.Hash(input)=="3f1887275bfa1b8689b58067f5d2052b87e1c3d0a762f84a7dcb0152eaa3ba32"
                        ? RepairEngine.RepairXml(input,
                            "<StartingPose>IdleAlternate</StartingPose>","<StartingPose>NONE</StartingPose>")
                        : input,
                    "  <SkillTree>\r\n    <Name>Wandering Alchemist</Name>\r\n"
                    + "    <UID>Quillmark.WanderingAlchemist</UID>\r\n    <SkillRows>\r\n      "
                    + "<SL_SkillRow>\r\n        <RowIndex>1</RowIndex>\r\n        <Slots>\r\n          "
                    + "<SL_BaseSkillSlot xsi:type=\"SL_SkillSlot\">\r\n            <ColumnIndex>2</ColumnIndex>\r\n"
                    + "            <RequiredSkillSlot>\r\n              <x>0</x>\r\n              <y>0</y>\r\n"
                    + "            </RequiredSkillSlot>\r\n            <SkillID>-37040</SkillID>\r\n"
                    + "            <SilverCost>100</SilverCost>\r\n"
                    + "            <Breakthrough>false</Breakthrough>\r\n          </SL_BaseSkillSlot>\r\n"
                    + "        </Slots>\r\n      </SL_SkillRow>\r\n    </SkillRows>\r\n  </SkillTree>\r\n","")},
            new RepairRule{Id="alchemist-idle-monsoon",FileName="Scholar_Alchemist.xml",
                OriginalHash="e2e95e4cf7f45a6b1915b306dac7499e9ccb0f54220c32900f7d01868841747e",
                RepairedHash="c8c66b6480cfbb8e55acd053ed500c0ed10f0f0d4343bd29b5843d43c5dc2e7b",
                Transform=input=>RepairEngine.RepairXml(input,
                    "<StartingPose>IdleAlternate</StartingPose>","<StartingPose>NONE</StartingPose>")},
            new RepairRule{Id="alchemist-idle-levant",FileName="Merchant_Alchemist.xml",
                OriginalHash="5134e31eed64bd6729c3631b41a15e5500fb66145b20a9b2db3b0a4a65e43341",
                RepairedHash="77eac4a5edac531924ab968dde3c3724c8db5a63e5520a8c7f207be3daccc71d",
                Transform=input=>RepairEngine.RepairXml(input,
                    "<StartingPose>IdleAlternate</StartingPose>","<StartingPose>NONE</StartingPose>")},
            new RepairRule{Id="alchemist-idle-abrassar",FileName="Alchemist_Trainer.xml",
                OriginalHash="9c4d9b2f6760973af4808eee84f092cc19dde6266d39ab56ccfa00f2cc90fd44",
                RepairedHash="0c06170c2b43ad390fdd2d3ffb1cf29599d212c4023609a58293d77f558ed625",
                Transform=input=>RepairEngine.RepairXml(input,
                    "<StartingPose>IdleAlternate</StartingPose>","<StartingPose>NONE</StartingPose>")}
        }; }

        /// <summary>
        /// Transform for the Massa Alba rule, whose OriginalHash is OriginalMassaAlba and which
        /// lists one upgrade hash. Only input that hashes to OriginalMassaAlba gets the six edits
        /// inside the if block. Every input, original or upgraded, then gets the three Despirited
        /// to Dispirited spelling edits. So an original file leaves with nine edits applied, in the
        /// order written, while an upgraded file leaves with only the last three. The hash is
        /// checked once, on the bytes as passed in, before any edit changes them.
        /// </summary>
        private static byte[] RepairMassaAlba(byte[] input)
        {
            // Gate for the edits that only the original layout needs. Input with the upgrade hash
            // skips this whole block and goes straight to the spelling edits.
            if (RepairEngine.Hash(input) == OriginalMassaAlba)
            {
                // The search text has a tab character inside the SelectorValue element, so this
                // pair matches only a value with that trailing tab. The replacement is the same
                // value with the tab removed.
                input = RepairEngine.RepairXml(input, "<SelectorValue>Poison\t</SelectorValue>",
                    "<SelectorValue>Poison</SelectorValue>");
                // Switches the cleanse selector for Possessed from StatusType to StatusSpecific.
                // The SelectorValue line is part of the search text so that other CleanseType
                // elements in the file are left alone.
                input = RepairEngine.RepairXml(input,
                    "<CleanseType>StatusType</CleanseType>\r\n          "
                    + "<SelectorValue>Possessed</SelectorValue>",
                    "<CleanseType>StatusSpecific</CleanseType>\r\n          "
                    + "<SelectorValue>Possessed</SelectorValue>");
                // The same Possessed change as the step above, but for an element named
                // StatusSelectorType. It is a separate search because the element name differs, so
                // the previous pair cannot match it.
                input = RepairEngine.RepairXml(input,
                    "<StatusSelectorType>StatusType</StatusSelectorType>\r\n          "
                    + "<SelectorValue>Possessed</SelectorValue>",
                    "<StatusSelectorType>StatusSpecific</StatusSelectorType>\r\n          "
                    + "<SelectorValue>Possessed</SelectorValue>");
                // Fills an empty StatusEffect element with Mana Cost Reduction. This step must
                // come before the next one, because the next search text includes the filled-in
                // element this line writes.
                input = RepairEngine.RepairXml(input, "<StatusEffect />",
                    "<StatusEffect>Mana Cost Reduction</StatusEffect>");
                // Sets OverrideCategory to Normal only where it sits directly before the
                // StatusEffect text written by the previous step. If the two steps were swapped,
                // this search would not find the filled element.
                input = RepairEngine.RepairXml(input,
                    "<OverrideCategory>None</OverrideCategory>\r\n          "
                    + "<StatusEffect>Mana Cost Reduction</StatusEffect>",
                    "<OverrideCategory>Normal</OverrideCategory>\r\n          "
                    + "<StatusEffect>Mana Cost Reduction</StatusEffect>");
                // Applies the same None to Normal change, but only where the OverrideCategory is
                // followed by the StatusType cleanse of Mist. The three-line context keeps this
                // change from touching any other OverrideCategory element in the file.
                input = RepairEngine.RepairXml(input,
                    "<OverrideCategory>None</OverrideCategory>\r\n          "
                    + "<CleanseType>StatusType</CleanseType>\r\n          <SelectorValue>Mist</SelectorValue>",
                    "<OverrideCategory>Normal</OverrideCategory>\r\n          "
                    + "<CleanseType>StatusType</CleanseType>\r\n          <SelectorValue>Mist</SelectorValue>");
            }
            // The first of three spelling edits that run for every input. This one matches only
            // the StatusEffect element form of the name.
            input = RepairEngine.RepairXml(input, "<StatusEffect>Despirited</StatusEffect>",
                "<StatusEffect>Dispirited</StatusEffect>");
            // Matches Despirited as a SelectorValue after a StatusSpecific CleanseType. The
            // previous step does not touch this text, because it searches only for the
            // StatusEffect element.
            input = RepairEngine.RepairXml(input,
                "<CleanseType>StatusSpecific</CleanseType>\r\n          "
                + "<SelectorValue>Despirited</SelectorValue>",
                "<CleanseType>StatusSpecific</CleanseType>\r\n          "
                + "<SelectorValue>Dispirited</SelectorValue>");
            // The last spelling edit covers the StatusSelectorType form, and its result is
            // returned as the transformed bytes. The three edits each match a different
            // surrounding element, so their order among themselves does not change the outcome.
            return RepairEngine.RepairXml(input,
                "<StatusSelectorType>StatusSpecific</StatusSelectorType>\r\n          "
                + "<SelectorValue>Despirited</SelectorValue>",
                "<StatusSelectorType>StatusSpecific</StatusSelectorType>\r\n          "
                + "<SelectorValue>Dispirited</SelectorValue>");
        }

        /// <summary>
        /// Factory for the five bomb rules, which share a package directory and a transform and
        /// differ only in file name and hashes. None of these rules sets UpgradeHashes or
        /// CompatibleHashes. The transform sets OverrideCategory to Normal for the shoot-projectile
        /// effect under the Effects SIGIL transform. The search text runs from the TransformName
        /// line through that effect's OverrideCategory, so the change applies only inside that
        /// block.
        /// </summary>
        private static RepairRule BombSigil(string file, string original, string repaired)
        {
            // The Id suffix is the first seven characters of the file name. For example,
            // "4600010_Oil Bomb.xml" gives "alchemist-bomb-sigil-4600010". Each of the five
            // callers passes a file name starting with a distinct seven-digit number, so their Ids
            // come out distinct. A file name shorter than seven characters would make Substring
            // throw ArgumentOutOfRangeException.
            return new RepairRule { Id = "alchemist-bomb-sigil-" + file.Substring(0, 7),
                PackageDirectory = "Quillmark-Alchemist", FileName = file,
                OriginalHash = original, RepairedHash = repaired,
                Transform = input => RepairEngine.RepairXml(input,
                    "<TransformName>Effects SIGIL</TransformName>\r\n      "
                    + "<Position xsi:nil=\"true\" />\r\n      <Rotation xsi:nil=\"true\" />\r\n      "
                    + "<Scale xsi:nil=\"true\" />\r\n      <Effects>\r\n        "
                    + "<SL_Effect xsi:type=\"SL_ShootProjectile\">\r\n          "
                    + "<Delay>0</Delay>\r\n          <SyncType>OwnerSync</SyncType>\r\n          "
                    + "<OverrideCategory>None</OverrideCategory>",
                    "<TransformName>Effects SIGIL</TransformName>\r\n      "
                    + "<Position xsi:nil=\"true\" />\r\n      <Rotation xsi:nil=\"true\" />\r\n      "
                    + "<Scale xsi:nil=\"true\" />\r\n      <Effects>\r\n        "
                    + "<SL_Effect xsi:type=\"SL_ShootProjectile\">\r\n          "
                    + "<Delay>0</Delay>\r\n          <SyncType>OwnerSync</SyncType>\r\n          "
                    + "<OverrideCategory>Normal</OverrideCategory>") };
        }
    }
}
