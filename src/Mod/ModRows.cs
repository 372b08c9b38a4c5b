/*
 * Builds the rows of the mod's audio and general settings pages from a Settings object and two
 * callbacks. Each row's Get closure reads the given Settings at the moment it is called, while
 * Default is read once, when the row is built, from a freshly constructed Settings. Each Set turns
 * the picked number into text, either an invariant-culture integer or "true"/"false", and hands it
 * to the change callback with the row's key. The preview callback is asked once per key while the
 * row is built, and whatever it returns, null included, becomes the row's Preview.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using FE3HAccess.Core;

namespace FE3HAccess.Mod;

/// <summary>The mod's own settings pages. Each change is passed on as a key and its new
/// value.</summary>
internal static class ModRows
{
    /// <summary>
    /// A Settings built with its own initial values and only ever read here, so every row's Default
    /// is whatever a new Settings starts with.
    /// </summary>
    private static readonly Settings Defaults = new();

    /// <summary>The sound volumes, 0 to 200 percent in steps of 10, the two battle sound
    /// switches and the fishing beats timing.</summary>
    internal static IReadOnlyList<SettingRow> Audio(Settings s, Action<string, string> change,
        Func<string, Action?> preview)
    {
        // Makes one volume row. The same key is used for the change callback and the preview
        // lookup. Values run from 0 to 200 in steps of 10 and are sent as plain integers. Words
        // reads 0 as "off" and, for example, 150 as "150 percent".
        SettingRow gain(string name, string key, Func<Settings, int> get, string desc) => new()
        {
            Key = key,
            Name = name,
            Description = desc,
            Get = () => get(s),
            Default = get(Defaults),
            Min = 0,
            Max = 200,
            Step = 10,
            Set = v => change(key, v.ToString(CultureInfo.InvariantCulture)),
            Words = v => v == 0 ? "off" : $"{v} percent",
            Preview = preview(key),
        };

        // Fishing beats timing is a signed offset in milliseconds from -200 to 300 in steps of 10.
        // A positive value reads as earlier, so 30 gives "30 ms earlier". A negative value reads
        // as later with its sign dropped, so -20 gives "20 ms later". Zero reads as "on the beat".
        SettingRow reel = new()
        {
            Key = "reel_lead_ms",
            Name = "Fishing beats timing",
            Get = () => s.ReelLeadMs,
            Default = Defaults.ReelLeadMs,
            Min = -200,
            Max = 300,
            Step = 10,
            Set = v => change("reel_lead_ms", v.ToString(CultureInfo.InvariantCulture)),
            Words = v => v > 0 ? $"{v} ms earlier" :
                         v < 0 ? $"{-v} ms later" : "on the beat",
            Preview = preview("reel_lead_ms"),
            Description = "When the fishing beats play. After a GOOD the app says early or " +
                          "late: early, press Left; late, press Right.",
        };

        // The rows come in this order: the gain rows, then the two battle switches, then the
        // fishing rows and the tea time tick. The switches go through Switch with this page's
        // preview callback, so they can have a preview. General passes a callback that always
        // returns null, so its rows get none.
        return new[]
        {
            gain("Beacon", "beacon_volume", x => x.BeaconVolume,
                "The sound from where the chosen thing is: P in the monastery."),
            gain("Turn-by-turn beacon", "turn_beacon_volume", x => x.TurnBeaconVolume,
                "P twice in the monastery: a steady tone from the next turn."),
            gain("Turn sound", "turn_sound_volume", x => x.TurnSoundVolume,
                "The turn-by-turn beacon's sound at each turn."),
            gain("Arrival", "arrival_volume", x => x.ArrivalVolume,
                "The chime when you reach the chosen thing."),
            gain("Category sound", "category_volume", x => x.CategoryVolume,
                "The pathfinder's minus and equals, and this menu's tabs."),
            gain("Item sound", "item_volume", x => x.ItemVolume,
                "The pathfinder's brackets, and this menu's items."),
            gain("Walls", "wall_volume", x => x.WallVolume,
                "The wall sounds while you walk the monastery."),
            gain("Doors", "door_volume", x => x.DoorVolume,
                "A door's sound among the walls."),
            gain("People", "npc_volume", x => x.NpcVolume,
                "The people you can talk to, from where they are."),
            gain("Ground items", "ground_item_volume", x => x.GroundItemVolume,
                "The items on the ground in your section."),
            gain("Bump", "bump_volume", x => x.BumpVolume,
                "A soft thud while you push and don't move."),
            gain("Press chime", "press_volume", x => x.PressVolume,
                "A would do something in front of you: talk, read, open, take a door or " +
                "an item."),

            Switch(s, change, preview, "Danger sound", "danger_sound", x => x.DangerSound,
                "Battle: a low sound on danger squares while the Danger Area is shown."),
            Switch(s, change, preview, "Move sound", "move_sound", x => x.MoveSound,
                "Battle: a soft rising sound on each square the picked unit can move to."),
            gain("Fishing beats", "reel_volume", x => x.ReelVolume,
                "The two low ticks and the high one while reeling a fish."),
            reel,

            gain("Tea time tick", "tick_volume", x => x.TickVolume,
                "A tick each second for the last 5 seconds of a tea time choice."),
        };
    }

    /// <summary>The general switches.</summary>
    internal static IReadOnlyList<SettingRow> General(Settings s, Action<string, string> change) =>
        new[]
        {
            Switch(s, change, _ => null, "Scene descriptions", "scene_descriptions",
                x => x.SceneDescriptions,
                "What the movies show, at their moments. Control+Shift+H turns them on and off too."),
            Switch(s, change, _ => null, "Dialogue", "dialogue", x => x.Dialogue,
                "The conversations spoken. O twice turns it on and off too. Off, they stay in " +
                "the history."),
            Switch(s, change, _ => null, "Wall sounds", "wall_sounds", x => x.WallSounds,
                "The walls and doors around you while you walk the monastery. O turns them on " +
                "and off too."),
            Switch(s, change, _ => null, "Info buffers", "buffers", x => x.Buffers,
                "Control+arrows read a big panel part by part."),
            Switch(s, change, _ => null, "Windows voice", "sapi_fallback", x => x.SapiFallback,
                "Speak with a Windows voice when no screen reader is running."),
            Switch(s, change, _ => null, "Controller", "controller", x => x.Controller,
                "Play with an Xbox-style controller: the app passes it to Eden and adds the " +
                "mod's buttons. Eden's player 1 must stay on the keyboard."),
        };

    /// <summary>
    /// Makes an on/off row over a bool setting. Get and Default are 1 for true and 0 for false. Set
    /// sends "true" for any nonzero value and "false" for 0. No range, step or Words is set here.
    /// </summary>
    private static SettingRow Switch(Settings s, Action<string, string> change,
        Func<string, Action?> preview, string name, string key, Func<Settings, bool> get,
        string desc) => new()
    {
        Key = key,
        Name = name,
        Description = desc,
        Get = () => get(s) ? 1 : 0,
        Default = get(Defaults) ? 1 : 0,
        Set = v => change(key, v != 0 ? "true" : "false"),
        Preview = preview(key),
    };
}
