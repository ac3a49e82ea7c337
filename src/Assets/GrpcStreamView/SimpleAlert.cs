/*
 * Shows a two-button confirm dialogue and passes the label of the pressed button to the caller's
 * callback. It also hides a separate notice object. Each show call replaces the stored callback,
 * so only the latest caller receives the answer.
 */
using System;
using TMPro;
using UnityEngine;

namespace MrGrpcStreamView
{
    /// <summary>
    /// Confirm dialogue with two buttons, and a notice
    /// </summary>
    public class SimpleAlert : MonoBehaviour
    {
        public GameObject confirmDialogue;
        public TMP_Text txtTitle;
        public TMP_Text txtMessage;
        public TMP_Text txtFirstButton;
        public TMP_Text txtSecondButton;
        public GameObject alertNotice;

        private Action<string> onResult;

        public void ShowConfirmDialogueWithTwoButtons(string title, string message, string first, string second, Action<string> callback)
        {
            txtTitle.text = title;
            txtMessage.text = message;
            txtFirstButton.text = first;
            txtSecondButton.text = second;
            onResult = callback;

            confirmDialogue.SetActive(true);
        }

        public void FirstBtnClicked()
        {
            // The answer is the button's label text, so callers compare it with the strings they
            // passed in.
            Answer(txtFirstButton.text);
        }

        public void SecondBtnClicked()
        {
            Answer(txtSecondButton.text);
        }

        private void Answer(string result)
        {
            // The dialogue is hidden before the callback runs, so the callback may open a new
            // dialogue.
            confirmDialogue.SetActive(false);
            onResult?.Invoke(result);
        }

        public void ClearAll()
        {
            confirmDialogue.SetActive(false);
            HideAlertNotice();
        }

        public void HideAlertNotice()
        {
            alertNotice.SetActive(false);
        }
    }
}
