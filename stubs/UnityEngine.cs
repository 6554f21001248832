// A plain stand-in for the Unity engine types this library uses, with only the members it calls.
// Unity itself is not on these machines and is not rebuilt here.
using System;
using SixLabors.ImageSharp;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }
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
    }

    public class Texture2D
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; private set; }

        public int height { get; private set; }

        /// <summary>
        /// Takes the size from the image data; bytes that are no image leave the size as it was.
        /// </summary>
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            IImageInfo info = Image.Identify(data);
            if (info == null)
            {
                return false;
            }
            this.width = info.Width;
            this.height = info.Height;
            return true;
        }
    }
}

namespace Unity.Collections
{
    public enum Allocator
    {
        Temp
    }

    public struct NativeArray<T> : IDisposable where T : struct
    {
        private T[] items;

        public NativeArray(int length, Allocator allocator)
        {
            this.items = new T[length];
        }

        public int Length
        {
            get { return this.items.Length; }
        }

        public T this[int index]
        {
            get { return this.items[index]; }
            set { this.items[index] = value; }
        }

        public void CopyFrom(T[] array)
        {
            if (array.Length != this.items.Length)
            {
                throw new ArgumentException("source and destination length must be the same");
            }
            Array.Copy(array, this.items, array.Length);
        }

        public void Dispose()
        {
            this.items = null;
        }
    }
}

namespace AOT
{
    [AttributeUsage(AttributeTargets.Method)]
    public class MonoPInvokeCallbackAttribute : Attribute
    {
        public MonoPInvokeCallbackAttribute(Type type)
        {
        }
    }
}
