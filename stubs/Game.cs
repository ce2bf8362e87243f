// Stand-in for the game's own classes, which can't be had here: plain, with
// placement code of the shape that the plug-in's patches expect.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public SharedData m_shared;

        public class SharedData
        {
            public string m_name;
        }
    }
}

public class Humanoid : MonoBehaviour
{
    public ItemDrop.ItemData m_rightItem;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public Quaternion m_ghostRotation = Quaternion.identity;

    private int m_placeRotation;

    public bool InPlaceMode()
    {
        return m_rightItem != null;
    }

    private void Update()
    {
        UpdatePlacement(true, 0.02f);
        UpdatePlacementGhost(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacement(bool takeInput, float dt)
    {
        if (takeInput && InPlaceMode())
        {
            m_placeRotation += Math.Sign(Input.GetAxis("Mouse ScrollWheel"));
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        m_ghostRotation = Quaternion.Euler(0f, 22.5f * m_placeRotation, 0f);
    }
}

public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;

    public enum MessageType
    {
        TopLeft
    }

    public void ShowMessage(MessageType type, string text, int amount, Sprite icon, bool option1, bool option2)
    {
        // The text goes to standard output, whereas the game shows it on its HUD; the amount, the
        // icon and both flags are ignored here.
        Console.WriteLine($"[{type}] {text}");
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public GameObject m_buildHud;
    public GameObject m_pieceSelectionWindow;
}
