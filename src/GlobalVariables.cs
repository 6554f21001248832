using UnityEngine;

public static class GlobalVariables
{
    public static Texture2D imageDataToTexture(byte[] data, bool markNonReadable)
    {
        // LoadImage resizes the texture to the decoded image, so the starting 2x2 size does not
        // carry through.
        Texture2D texture = new Texture2D(2, 2);
        texture.LoadImage(data, markNonReadable);
        return texture;
    }
}
