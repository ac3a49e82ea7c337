/*
 * Keeps the recently used host and port pairs for one key string, stored in settings as a single
 * comma-joined string with the most recent first. SetKeyString must run before the other methods,
 * since it picks the settings key and loads the list. SaveHost moves a pair to the front and
 * writes the list back, and ShowList fills the item texts from it.
 */
using System.Collections.Generic;
using System.Linq;
using Common;
using TMPro;
using UnityEngine;

namespace MrGrpcStreamView
{
    /// <summary>
    /// Saved connections of one screen key, newest first
    /// </summary>
    public class ConnetionInfoPool : MonoBehaviour
    {
        public TMP_InputField inputHost;
        public TMP_InputField inputPort;
        public TMP_Text[] itemTexts;

        private string keyString = "";
        private List<ConnectionData> connections = new List<ConnectionData>();

        private string PrefsKey => "connections_" + keyString;

        public void SetKeyString(string key)
        {
            keyString = key;

            // Each entry is split at its last underscore, so "a_b_8080" gives host "a_b" and port
            // "8080". Entries with no underscore are dropped, including the single empty piece
            // from an unset key.
            connections = SingletonPattern<PlayerPrefsHelper>.Instance.GetString(PrefsKey, "")
                .Split(',')
                .Where(s => s.Contains('_'))
                .Select(s => new ConnectionData { Host = s.Substring(0, s.LastIndexOf('_')), Port = s.Substring(s.LastIndexOf('_') + 1) })
                .ToList();
        }

        public void SaveHost(string host, int port)
        {
            var data = new ConnectionData { Host = host, Port = "" + port };

            // Any earlier entry with the same ToString is removed, so each pair appears once, at
            // the front.
            connections.RemoveAll(c => c.ToString() == data.ToString());
            connections.Insert(0, data);

            SingletonPattern<PlayerPrefsHelper>.Instance.SetString(PrefsKey, string.Join(",", connections));
        }

        public void ShowList()
        {
            for (int i = 0; i < itemTexts.Length; i++)
            {
                itemTexts[i].gameObject.SetActive(i < connections.Count);
                itemTexts[i].text = i < connections.Count ? connections[i].ToString() : "";
            }

            gameObject.SetActive(true);
        }

        public void HideList()
        {
            gameObject.SetActive(false);
        }

        public void SetDefaultConnectionInfoInput()
        {
            if (connections.Count > 0)
            {
                SetInput(connections[0]);
            }
        }

        public void ItemClicked(int index)
        {
            // index must be below connections.Count, or the list indexer throws.
            SetInput(connections[index]);
            HideList();
        }

        private void SetInput(ConnectionData data)
        {
            inputHost.text = data.Host;
            inputPort.text = data.Port;
        }
    }
}
