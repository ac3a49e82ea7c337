/*
 * A loading overlay: Show writes the text and then activates the object, Hide deactivates it, and
 * txtLoading must be set before any text is written.
 */
using TMPro;
using UnityEngine;

namespace MrGrpcStreamView
{
    public class ScreenLoading : MonoBehaviour
    {
        public TMP_Text txtLoading;

        public void Show(string text)
        {
            SetLoadingText(text);
            gameObject.SetActive(true);
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }

        public void SetLoadingText(string text)
        {
            txtLoading.text = text;
        }
    }
}
