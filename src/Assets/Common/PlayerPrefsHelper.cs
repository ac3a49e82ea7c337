/*
 * Reads and writes settings through Unity's PlayerPrefs, flushing to disk after every write, and
 * reads the stored stream image size.
 */
using UnityEngine;

namespace Common
{
    /// <summary>
    /// Settings in PlayerPrefs, saved at once
    /// </summary>
    public class PlayerPrefsHelper
    {
        public string GetString(string key, string defaultValue)
        {
            return PlayerPrefs.GetString(key, defaultValue);
        }

        public int GetInt(string key, int defaultValue)
        {
            return PlayerPrefs.GetInt(key, defaultValue);
        }

        public void SetString(string key, string value)
        {
            PlayerPrefs.SetString(key, value);
            // Saving right after each set puts the value on disk even if the app ends without
            // quitting normally.
            PlayerPrefs.Save();
        }

        public void SetInt(string key, int value)
        {
            PlayerPrefs.SetInt(key, value);
            PlayerPrefs.Save();
        }

        // 0 : the camera's own size
        public int GetStreamingImageWidth()
        {
            // Both size keys give 0 until something stores them.
            return GetInt("streamsizewidth", 0);
        }

        public int GetStreamingImageHeight()
        {
            return GetInt("streamsizeheight", 0);
        }
    }
}
