/*
 * Puts an image (PNG or DDS) on a texture dictionary's diffuse texture as a skin: the image is
 * decoded, fitted to the texture's size — stretched, or cropped about its centre to the texture's
 * aspect ratio first — and handed to TexturePatcher, which encodes it in the texture's format with its
 * mip chain and patches it in place, or rebuilds the dictionary around a DXT5 copy when that format
 * can't be written.
 */
using GtaAssistant.Core;

namespace GtaAssistant.Rpf.Textures;

/// <summary>Makes a weapon or vehicle skin from one image.</summary>
public static class SkinMaker
{
    /// <summary>How an image whose aspect ratio differs from the texture's is fitted.</summary>
    public enum Fit
    {
        /// <summary>The whole image, stretched to the texture's size.</summary>
        Stretch,

        /// <summary>The centre of the image, cropped to the texture's aspect ratio, then scaled.</summary>
        Cover,
    }

    /// <summary>Name endings that mark a texture as something other than the diffuse one (normal, specular, ...).</summary>
    private static readonly string[] OtherMaps = ["_n", "_s", "_nm", "_normal", "_spec", "_specular", "_bump"];

    /// <summary>
    /// The .ytd with <paramref name="textureName"/> — or, when null, its diffuse texture — replaced by
    /// the image, fitted to that texture's size.
    /// </summary>
    public static byte[] Apply(byte[] ytdBytes, byte[] imageBytes, string imageExtension, string? textureName, Fit fit)
    {
        var dictionary = TextureDictionary.Read(RageResource.Read(ytdBytes, "skin.ytd"));
        var target = textureName is null
            ? dictionary.Textures.OrderByDescending(DiffuseRank).ThenByDescending(texture => texture.Pixels).FirstOrDefault()
            : dictionary.Textures.FirstOrDefault(texture => texture.Name.Equals(textureName, StringComparison.OrdinalIgnoreCase));
        if (target is null)
            throw new GtaAssistantException(textureName is null
                ? "The texture dictionary holds no texture."
                : $"No texture named '{textureName}'. Present: {string.Join(", ", dictionary.Textures.Select(texture => texture.Name))}");

        var (rgba, width, height) = Decode(imageBytes, imageExtension);
        var fitted = Resize(rgba, width, height, target.Width, target.Height, fit);
        return TexturePatcher.ReplaceOrRebuild(ytdBytes, target.Name, Png.Encode(fitted, target.Width, target.Height), ".png");
    }

    /// <summary>2 for a name marked diffuse (<c>_d</c>, <c>diff</c>), 0 for one marked as another map, else 1.</summary>
    private static int DiffuseRank(GtaTexture texture)
    {
        var name = texture.Name.ToLowerInvariant();
        if (name.EndsWith("_d", StringComparison.Ordinal) || name.Contains("diff"))
            return 2;
        return OtherMaps.Any(ending => name.EndsWith(ending, StringComparison.Ordinal)) ? 0 : 1;
    }

    private static (byte[] Rgba, int Width, int Height) Decode(byte[] imageBytes, string extension)
    {
        if (extension.Equals(".png", StringComparison.OrdinalIgnoreCase))
        {
            var png = PngImage.Read(imageBytes);
            return (png.Rgba, png.Width, png.Height);
        }

        if (!extension.Equals(".dds", StringComparison.OrdinalIgnoreCase))
            throw new GtaAssistantException($"Can't import a '{extension}' file — use .png or .dds.");

        var dds = DdsImage.Read(imageBytes);
        var rgba = dds.Width > 0 && dds.Height > 0
            ? TextureDecoder.Decode(new GtaTexture { Name = "", Width = dds.Width, Height = dds.Height, Levels = 1, Format = dds.Format, Data = dds.Pixels })
            : null;
        return rgba is null
            ? throw new GtaAssistantException($"Can't decode the {dds.Width}x{dds.Height} {dds.Format} DDS — save it as DXT1/DXT5 or 32-bit, or use a PNG.")
            : (rgba, dds.Width, dds.Height);
    }

    /// <summary>
    /// Scales the image (or, for <see cref="Fit.Cover"/>, its centre cut to the target's aspect ratio)
    /// to <paramref name="targetWidth"/> × <paramref name="targetHeight"/>.
    /// </summary>
    private static byte[] Resize(byte[] rgba, int width, int height, int targetWidth, int targetHeight, Fit fit)
    {
        double cropWidth = width, cropHeight = height;
        if (fit == Fit.Cover && (long)width * targetHeight > (long)height * targetWidth)
            cropWidth = (double)height * targetWidth / targetHeight;
        else if (fit == Fit.Cover)
            cropHeight = (double)width * targetHeight / targetWidth;
        return TextureDecoder.Resample(rgba, width, height, (width - cropWidth) / 2, (height - cropHeight) / 2, cropWidth, cropHeight, targetWidth, targetHeight);
    }
}
