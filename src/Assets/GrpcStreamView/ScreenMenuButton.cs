/*
 * Toggles a menu object's visibility on each click and hides it on reset.
 */
using UnityEngine;

namespace MrGrpcStreamView
{
    public class ScreenMenuButton : MonoBehaviour
    {
        public GameObject menu;

        public void MenuBtnClicked()
        {
            menu.SetActive(!menu.activeSelf);
        }

        public void ResetView()
        {
            menu.SetActive(false);
        }
    }
}
