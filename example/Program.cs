// Plays the mod loader and the game's frame loop: loads the plug-in, then runs one frame for
// each line of standard input and prints the build ghost's rotation.
using System;
using System.Collections.Generic;
using System.Globalization;
using AdvancedHammerRotation;
using UnityEngine;

// Sets the statics that the plug-in and the player read (MessageHud.instance, Hud.instance,
// Player.m_localPlayer) before any frame. After that, a line's words pick the tool, open the menu,
// unload the plug-in, set the wheel amount or name held keys, and the frame's input is set only
// after every word has been read.
var plugin = new AdvancedHammerRotationPlugin();
plugin.SendMessage("Awake");

MessageHud.instance = new MessageHud();
Hud.instance = new Hud { m_buildHud = new GameObject(), m_pieceSelectionWindow = new GameObject() };
var player = Player.m_localPlayer = new Player { m_rightItem = Tool("hammer") };

string line;
while ((line = Console.ReadLine()) != null)
{
    var held = new List<KeyCode>();
    float scrollWheel = 0f;
    // The menu is closed again at the start of every line, so "menu" holds for that line's frame
    // only.
    Hud.instance.m_pieceSelectionWindow.SetActive(false);
    foreach (string word in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
    {
        if (word == "hammer" || word == "cultivator")
        {
            player.m_rightItem = Tool(word);
        }
        else if (word == "menu")
        {
            Hud.instance.m_pieceSelectionWindow.SetActive(true);
        }
        else if (word == "unload")
        {
            plugin.SendMessage("OnDestroy");
        }
        else if (float.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out float amount))
        {
            scrollWheel = amount;
        }
        else
        {
            // Any other word must be a KeyCode name such as LeftShift; an unknown word throws and
            // ends the loop.
            held.Add(Enum.Parse<KeyCode>(word));
        }
    }

    Input.SetFrame(scrollWheel, held);
    player.SendMessage("Update");
    Console.WriteLine($"ghost {player.m_ghostRotation}");
}

static ItemDrop.ItemData Tool(string name)
{
    return new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_" + name } };
}
