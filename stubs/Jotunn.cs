// Stand-in pour Jotunn, la bibliotheque de mods de Valheim : le blocage
// des entrees du joueur, qui libere le curseur tant qu'il dure.
using UnityEngine;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        public static bool IsInputBlocked { get; private set; }

        public static void BlockInput(bool state)
        {
            IsInputBlocked = state;

            if (state)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
        }
    }
}
