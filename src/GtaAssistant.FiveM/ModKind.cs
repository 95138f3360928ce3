/*
 * What a mod package mainly is, as ModLibrary classifies it from the files it carries. AsiLoader and
 * ScriptHook are the kinds that need a loader installed beside the game.
 */
namespace GtaAssistant.FiveM;

/// <summary>The kind of a mod package.</summary>
public enum ModKind
{
    Unknown,
    WeaponSkin,
    Vehicle,
    Ped,
    Prop,
    Map,
    Textures,
    Audio,
    Animations,
    Particles,
    Script,
    AsiLoader,
    ScriptHook,
    Mixed,
}
