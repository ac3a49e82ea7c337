/*
 * Keeps the status log as a list of StatusModel entries and renders them all into one TMP text,
 * one message per line, with errors wrapped in a red rich-text color tag. Callers choose when a
 * redraw happens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MrGrpcStreamView
{
    public class MosScrollViewBaseItem
    {
        public string Content { get; set; }
    }

    /// <summary>
    /// MessageType holds one of the three constants; any value other than MSG_TYPE_ERROR is drawn
    /// without color.
    /// </summary>
    public class StatusModel
    {
        public const int MSG_TYPE_ERROR = 0;
        public const int MSG_TYPE_WARNING = 1;
        public const int MSG_TYPE_INFO = 2;

        public string Message { get; set; }
        public int MessageType { get; set; } = MSG_TYPE_INFO;
    }

    /// <summary>
    /// Status log panel
    /// </summary>
    public class MosScrollVeiwItemContainer : MonoBehaviour
    {
        public TMP_Text contentText;

        private readonly List<StatusModel> items = new List<StatusModel>();

        // Past the end inserts at the end
        public void InsertItem(int index, StatusModel item, bool updateUI)
        {
            items.Insert(Math.Min(index, items.Count), item);

            if (updateUI)
            {
                UpdateUI();
            }
        }

        public void ClearItem()
        {
            items.Clear();
            UpdateUI();
        }

        public void UpdateUI()
        {
            // Each call rebuilds the whole text from every item, so the cost grows with the length
            // of the log.
            contentText.text = string.Join("\n", items.Select(item =>
                item.MessageType == StatusModel.MSG_TYPE_ERROR ? $"<color=red>{item.Message}</color>" : item.Message));
        }
    }
}
