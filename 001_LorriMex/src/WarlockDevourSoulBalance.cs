/*
 * Rewrites a Devour Soul skill XML. Input whose hash equals one of two known values is passed to
 * RepairEngine.RepairXml with an old tooltip sentence and FrayedKillTooltip. Any other input is
 * parsed, given a new description, and has its single damage effect replaced by three conditional
 * damage tiers built by AddDamageTier. The result is saved as indented UTF-8 with no byte order
 * mark and CRLF line endings.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace LorriMex;

internal static class WarlockDevourSoulBalance
{
    private const string SchemaInstance = "http://www.w3.org/2001/XMLSchema-instance";
    private const string PreviousBalance = "5799a2d80ee624e7bfff5d757ec909747294934f049942ab1aecb8cc37fab8cc";
    private const string PreviousFrayedRefund = "14eea03d32168d09fa449de788c123307995e17157b92037aae7bf8e47246dcc";
    private const string FrayedKillTooltip =
        "Killing a Frayed enemy with this skill refunds half the mana spent on the cast, up to 20 mana.";

    internal static byte[] RepairSkill(byte[] input)
    {
        string hash = RepairEngine.Hash(input);
        if (hash == PreviousFrayedRefund)
        {
            return RepairEngine.RepairXml(input,
                "Killing a Frayed enemy with this skill restores 80 mana.", FrayedKillTooltip);
        }
        if (hash == PreviousBalance)
        {
            return RepairEngine.RepairXml(input,
                "Killing blows restore 80 mana.", FrayedKillTooltip);
        }

        // DTD processing is prohibited and no resolver is set, so no external entities are fetched
        // and input that contains a DTD makes Load throw.
        XmlDocument doc = new() { XmlResolver = null };
        using (MemoryStream source = new(input))
        using (XmlReader reader = XmlReader.Create(source, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null
        })) doc.Load(reader);

        XmlNode root = doc.DocumentElement!;
        root["Description"]!.InnerText =
            "Deals 20 Decay damage. Deals 60 to Frayed targets, or 120 if your Aura of Despair is active. " +
            FrayedKillTooltip;
        // In this hit transform, the first child of Effects is the damage template and the first
        // child of ChildEffects is the reward transform that each tier is cloned from.
        XmlNode hit = root.SelectSingleNode(
            "EffectTransforms/SL_EffectTransform[TransformName='Effects']/Effects/SL_Effect/BlastEffects/SL_EffectTransform")!;
        XmlNode damage = hit["Effects"]!.FirstChild!;
        XmlNode frayedReward = hit["ChildEffects"]!.FirstChild!;
        // The original damage is detached, so only the tier copies deal damage, and the reward's
        // first effect is dropped as well.
        hit["Effects"]!.RemoveChild(damage);
        frayedReward["Effects"]!.RemoveChild(frayedReward["Effects"]!.FirstChild!);
        hit.SelectSingleNode("Effects/SL_Effect/ProjectileEffects/SL_EffectTransform/Effects/SL_Effect/AffectQuantityAI")!.InnerText = "0";
        // Only the first projectile SL_Effect that has an AffectType element is removed.
        XmlNode mark = frayedReward.SelectSingleNode("Effects/SL_Effect/ProjectileEffects/SL_EffectTransform/Effects/SL_Effect[AffectType]")!;
        mark.ParentNode!.RemoveChild(mark);

        // For example, the flags give 20 with the copied status condition inverted and no aura
        // check, 60 with it not inverted plus an inverted DespairAura check, and 120 with neither
        // inverted; each tier goes in just before the reward, so the tiers keep this order.
        AddDamageTier(hit, frayedReward, damage, "AEF_DevourSoulBaseNormal", "20", true, null);
        AddDamageTier(hit, frayedReward, damage, "AEF_DevourSoulFrayedNormal", "60", false, true);
        AddDamageTier(hit, frayedReward, damage, "AEF_DevourSoulAuraNormal", "120", false, false);

        XmlWriterSettings settings = new()
        {
            Encoding = new UTF8Encoding(false),
            Indent = true,
            NewLineChars = "\r\n"
        };
        using MemoryStream destination = new();
        // The writer is disposed before ToArray so its buffered output is flushed into the stream.
        using (XmlWriter writer = XmlWriter.Create(destination, settings)) doc.Save(writer);
        return destination.ToArray();
    }

    /// <summary>
    /// Clones the reward transform, swaps its effects for a copy of damage set to amount, and sets
    /// Invert on its first condition. When invertAura is not null, an owner-checked DespairAura
    /// copy of that condition is added.
    /// </summary>
    private static void AddDamageTier(XmlNode hit, XmlNode frayedReward, XmlNode damage, string name,
        string amount, bool invertFrayed, bool? invertAura)
    {
        XmlNode tier = frayedReward.CloneNode(true);
        tier["TransformName"]!.InnerText = name;
        tier["Effects"]!.RemoveAll();
        XmlNode tierDamage = damage.CloneNode(true);
        tierDamage.SelectSingleNode("Damage/SL_Damage/Damage")!.InnerText = amount;
        tier["Effects"]!.AppendChild(tierDamage);

        XmlElement conditions = tier["EffectConditions"]!;
        XmlNode condition = conditions.FirstChild!;
        // Require checks the condition type first, because the Invert, CheckOwner and
        // SelectorValue edits expect that element's fields.
        AssemblyRepairs.Require(condition.Attributes!["type", SchemaInstance]!.Value ==
            "SL_HasStatusEffectEffectCondition", "Unexpected Devour Soul condition.");
        condition["Invert"]!.InnerText = invertFrayed ? "true" : "false";
        if (invertAura is not null)
        {
            XmlNode aura = condition.CloneNode(true);
            aura["Invert"]!.InnerText = invertAura.Value ? "true" : "false";
            aura["CheckOwner"]!.InnerText = "true";
            aura["SelectorValue"]!.InnerText = "DespairAura";
            conditions.AppendChild(aura);
        }

        hit["ChildEffects"]!.InsertBefore(tier, frayedReward);
    }
}
