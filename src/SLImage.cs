using System;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Unity.Collections;
using UnityEngine;

public class SLImage : IDisposable
{
    private Image<Rgba32> image;

    public SLImage(byte[] data)
    {
        this.image = Image.Load<Rgba32>(data);
    }

    /// <summary>
    /// Resizes to width by height; -1 keeps the image's own width or height.
    /// </summary>
    public void ˁʾˁʸʴʴʹʻˀʷʵ(int width, int height)
    {
        int newWidth = width == -1 ? this.image.Width : width;
        int newHeight = height == -1 ? this.image.Height : height;
        if (newWidth != this.image.Width || newHeight != this.image.Height)
        {
            this.image.Mutate(context => context.Resize(newWidth, newHeight));
        }
    }

    /// <summary>
    /// Writes the pixels row by row into colors, whose length must be the image's pixel count.
    /// </summary>
    public void ʼʿʼʶʸʴʶʷʶˀʲ(NativeArray<Color32> colors)
    {
        Rgba32[] pixels = new Rgba32[this.image.Width * this.image.Height];
        this.image.CopyPixelDataTo(pixels);
        Color32[] result = new Color32[pixels.Length];
        for (int i = 0; i < pixels.Length; i++)
        {
            result[i] = new Color32(pixels[i].R, pixels[i].G, pixels[i].B, pixels[i].A);
        }
        colors.CopyFrom(result);
    }

    public void Dispose()
    {
        this.image.Dispose();
    }
}
