// Stand-in for UnityEngine's Material, Shader, textures, Sprite and Font (Unity engine, not rebuilt): plain holders of values, nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
    }

    public class Material : Object
    {
        [NonSerialized] private Dictionary<string, Color> colors = new Dictionary<string, Color>();
        [NonSerialized] private Dictionary<string, float> floats = new Dictionary<string, float>();
        [NonSerialized] private Dictionary<string, Vector2> vectors = new Dictionary<string, Vector2>();
        [NonSerialized] private HashSet<string> keywords = new HashSet<string>();

        public Material()
        {
        }

        internal Material(Material source)
        {
            name = source.name;
            colors = new Dictionary<string, Color>(source.colors);
            floats = new Dictionary<string, float>(source.floats);
            vectors = new Dictionary<string, Vector2>(source.vectors);
            keywords = new HashSet<string>(source.keywords);
        }

        public Color color
        {
            get { return colors.TryGetValue("_Color", out Color c) ? c : Color.white; }
            set { SetColor("_Color", value); }
        }

        public Vector2 mainTextureScale
        {
            get { return vectors.TryGetValue("_MainTex_ST", out Vector2 v) ? v : new Vector2(1f, 1f); }
            set { vectors["_MainTex_ST"] = value; }
        }

        public Vector2 mainTextureOffset
        {
            get { return vectors.TryGetValue("_MainTex_Offset", out Vector2 v) ? v : Vector2.zero; }
            set { vectors["_MainTex_Offset"] = value; }
        }

        public void SetColor(string name, Color value)
        {
            colors[name] = value;
        }

        public void SetFloat(string name, float value)
        {
            floats[name] = value;
        }

        public void EnableKeyword(string keyword)
        {
            keywords.Add(keyword);
        }

        public void DisableKeyword(string keyword)
        {
            keywords.Remove(keyword);
        }
    }

    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4
    }

    public class Texture : Object
    {
        [SerializeField] private int m_Width;
        [SerializeField] private int m_Height;

        public int width
        {
            get { return m_Width; }
            internal set { m_Width = value; }
        }

        public int height
        {
            get { return m_Height; }
            internal set { m_Height = value; }
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;

        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
        }
    }

    public class Texture2D : Texture
    {
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// Ignores the given bytes, so the texture keeps no pixels, while Unity fills the texture
        /// from them.
        /// </summary>
        public void LoadRawTextureData(byte[] data)
        {
        }

        public void Apply()
        {
        }

        /// <summary>
        /// Does nothing here, while Unity copies the given rect of the active render target into
        /// this texture.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
        }

        // An image file of this size: a PNG signature and header with the width and height, no pixel data.
        public byte[] EncodeToPNG()
        {
            byte[] data = new byte[33];
            Array.Copy(PngSignature, data, 8);
            data[11] = 13;
            "IHDR"u8.ToArray().CopyTo(data, 12);
            WriteInt(data, 16, width);
            WriteInt(data, 20, height);
            data[24] = 8;
            data[25] = 6;
            return data;
        }

        /// <summary>
        /// Gives the same PNG header bytes as EncodeToPNG, where Unity encodes JPEG data.
        /// </summary>
        public byte[] EncodeToJPG()
        {
            return EncodeToPNG();
        }

        // Takes the width and height from a PNG header; other data keeps the size.
        public bool LoadImage(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return false;
            }
            if (data.Length >= 24 && data.AsSpan(0, 8).SequenceEqual(PngSignature))
            {
                width = ReadInt(data, 16);
                height = ReadInt(data, 20);
            }
            return true;
        }

        private static void WriteInt(byte[] data, int at, int v)
        {
            data[at] = (byte)(v >> 24);
            data[at + 1] = (byte)(v >> 16);
            data[at + 2] = (byte)(v >> 8);
            data[at + 3] = (byte)v;
        }

        private static int ReadInt(byte[] data, int at)
        {
            return (data[at] << 24) | (data[at + 1] << 16) | (data[at + 2] << 8) | data[at + 3];
        }
    }

    // A placeholder sprite (blank art) has the common 512-pixel square rect unless its data gives another.
    public class Sprite : Object
    {
        [SerializeField] private Texture2D m_Texture;
        [SerializeField] private Rect m_Rect = new Rect(0f, 0f, 512f, 512f);

        public Rect rect => m_Rect;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite { m_Texture = texture, m_Rect = rect, name = texture != null ? texture.name : "" };
        }
    }

    public class Font : Object
    {
    }
}
