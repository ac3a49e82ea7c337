// Stand-in for the Unity engine (UnityEngine): values, textures, PNG loading and PlayerPrefs, so that the screen can
// run here without Unity. Only the members that the project's code calls.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) =>
            new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1, 1, 1);
    }

    public struct Color32
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public class Sprite
    {
    }

    public class Texture2D
    {
        public int width { get; internal set; }
        public int height { get; internal set; }

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        // Takes the size from the PNG header; anything else is refused
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            // This stub reads only the PNG header to set width and height, and refuses JPG data,
            // unlike Unity, which decodes PNG or JPG pixels.
            if (data.Length < 24 || !data.Take(8).SequenceEqual(PngSignature))
            {
                return false;
            }
            tex.width = BigEndian(data, 16);
            tex.height = BigEndian(data, 20);
            return true;
        }

        private static int BigEndian(byte[] data, int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
    }

    // key=value lines in PlayerPrefs.txt under Application.persistentDataPath, written at once
    public static class PlayerPrefs
    {
        private static readonly object fileLock = new object();

        private static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt");

        private static Dictionary<string, string> Load() => File.Exists(FilePath)
            ? File.ReadAllLines(FilePath).Where(l => l.Contains('=')).ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1))
            : new Dictionary<string, string>();

        public static string GetString(string key, string defaultValue)
        {
            lock (fileLock)
            {
                return Load().TryGetValue(key, out var value) ? value : defaultValue;
            }
        }

        public static int GetInt(string key, int defaultValue) => int.TryParse(GetString(key, null), out var value) ? value : defaultValue;

        public static void SetString(string key, string value)
        {
            lock (fileLock)
            {
                var values = Load();
                values[key] = value;
                Directory.CreateDirectory(Application.persistentDataPath);
                File.WriteAllLines(FilePath, values.Select(v => v.Key + "=" + v.Value));
            }
        }

        public static void SetInt(string key, int value) => SetString(key, value.ToString());

        /// <summary>
        /// Empty in this stub, because SetString already writes the file, whereas Unity's Save
        /// writes pending changes to disk.
        /// </summary>
        public static void Save()
        {
        }
    }
}
