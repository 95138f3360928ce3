namespace GtaAssistant.Rpf.Textures;

using GtaAssistant.Core;

/// <summary>
/// Replaces one texture's pixel data in a texture dictionary (.ytd) — in place when the new image
/// fits the original mip chain, otherwise by rebuilding the dictionary around it.
/// </summary>
public static class TexturePatcher
{
    /// <summary>
    /// Replaces a texture's pixels in a .ytd, or — when that fails — rebuilds the dictionary
    /// around the new image, leaving the other textures untouched.
    /// </summary>
    public static byte[] ReplaceOrRebuild(byte[] ytdBytes, string textureName, byte[] imageBytes, string extension)
    {
        try
        {
            return Replace(ytdBytes, textureName, imageBytes, extension);
        }
        catch (GtaAssistantException)
        {
            var resource = RageResource.Read(ytdBytes, "texture.ytd");
            var dictionary = TextureDictionary.Read(resource);

            if (!dictionary.Textures.Any(texture => texture.Name.Equals(textureName, StringComparison.OrdinalIgnoreCase)))
                throw;

            var rebuilt = dictionary.Textures
                .Where(texture => !texture.Name.Equals(textureName, StringComparison.OrdinalIgnoreCase))
                .Append(BuildFromImage(textureName, imageBytes, extension))
                .ToList();
            return TextureDictionaryWriter.Write(dictionary, rebuilt);
        }
    }

    /// <summary>A texture built fresh from an image, compressed to its mip chain.</summary>
    public static GtaTexture BuildFromImage(string name, byte[] imageBytes, string extension)
    {
        if (extension.Equals(".dds", StringComparison.OrdinalIgnoreCase))
        {
            var dds = DdsImage.Read(imageBytes);
            return new GtaTexture
            {
                Name = name,
                Width = dds.Width,
                Height = dds.Height,
                Levels = Math.Max(1, CountMipLevels(dds.Width, dds.Height)),
                Format = dds.Format,
                Data = dds.Pixels,
            };
        }

        var png = PngImage.Read(imageBytes);
        var levels = CountMipLevels(png.Width, png.Height);
        return new GtaTexture
        {
            Name = name,
            Width = png.Width,
            Height = png.Height,
            Levels = levels,
            Format = TextureFormat.Dxt5,
            Data = BlockCompressor.EncodeMipChain(png.Rgba, png.Width, png.Height, TextureFormat.Dxt5, levels),
        };
    }

    /// <summary>Number of mip levels needed to reduce <paramref name="width"/>x<paramref name="height"/> to 1x1.</summary>
    private static int CountMipLevels(int width, int height)
    {
        var levelCount = 1;
        while (width > 1 || height > 1)
        {
            width = Math.Max(1, width / 2);
            height = Math.Max(1, height / 2);
            levelCount++;
        }
        return levelCount;
    }

    public static byte[] Replace(byte[] ytdBytes, string textureName, byte[] imageBytes, string extension)
    {
        var resource = RageResource.Read(ytdBytes, "texture.ytd");

        var dictionary = TextureDictionary.Read(resource);
        var data = resource.Data.ToArray();
        var target = dictionary.Textures.FirstOrDefault(
            texture => string.Equals(texture.Name, textureName, StringComparison.OrdinalIgnoreCase))
            ?? throw new GtaAssistantException($"No texture named '{textureName}'. " +
                $"Present: {string.Join(", ", dictionary.Textures.Select(texture => texture.Name))}");

        var pixelBytes = TextureDecoder.MipChainSize(target.Format, target.Width, target.Height, target.Levels);

        byte[] encoded;

        if (extension.Equals(".png", StringComparison.OrdinalIgnoreCase))
        {
            var png = PngImage.Read(imageBytes);
            if (png.Width != target.Width || png.Height != target.Height)
                throw new GtaAssistantException($"'{textureName}' is {target.Width}x{target.Height} in the .ytd, " +
                                                $"the PNG is {png.Width}x{png.Height}.");

            // Compress every mip level
            encoded = BlockCompressor.EncodeMipChain(png.Rgba, png.Width, png.Height, target.Format, target.Levels);
        }
        else if (extension.Equals(".dds", StringComparison.OrdinalIgnoreCase))
        {
            var dds = DdsImage.Read(imageBytes);
            if (dds.Format != target.Format || dds.Width != target.Width || dds.Height != target.Height)
                throw new GtaAssistantException($"'{textureName}' is {target.Width}x{target.Height} {target.Format} in the .ytd, " +
                                                $"the DDS is {dds.Width}x{dds.Height} {dds.Format}.");

            // Reuse as-is only when it carries the full chain — a DDS with fewer bytes gets its
            // smaller mips rebuilt from its level 0.
            encoded = dds.Pixels.Length >= pixelBytes
                ? dds.Pixels
                : ExtendMipChain(dds.Pixels.AsSpan(0, Math.Min(dds.Pixels.Length, TextureDecoder.LevelSize(target.Format, target.Width, target.Height))).ToArray(), target);
        }
        else
        {
            throw new GtaAssistantException($"Can't import a '{extension}' file — use .png or .dds.");
        }

        if (encoded.Length < pixelBytes)
            throw new GtaAssistantException($"The image yields {encoded.Length} bytes; the mip chain needs {pixelBytes}.");

        // Patch a copy of the resource's data at the pixels' absolute offset, then repack it.
        var absolute = resource.AbsoluteOffset(target.DataPointer);
        if (absolute is not { } at || at + pixelBytes > data.Length)
            throw new GtaAssistantException($"'{textureName}' pixel data is not addressable for an in-place edit.");

        encoded.AsSpan(0, pixelBytes).CopyTo(data.AsSpan(at, pixelBytes));
        return resource.Repack(data);
    }

    /// <summary>
    /// Builds a full mip chain from a DDS that only carries level 0, by downscaling-and-recompressing
    /// the decodable level-0 image. Returns level 0 as-is for a single-level texture; throws when the
    /// format can't be decoded here.
    /// </summary>
    private static byte[] ExtendMipChain(byte[] level0, GtaTexture target)
    {
        if (target.Levels <= 1)
            return level0;

        var rgba = TextureDecoder.Decode(new GtaTexture
        {
            Name = target.Name,
            Width = target.Width,
            Height = target.Height,
            Levels = 1,
            Format = target.Format,
            Data = level0,
        });
        if (rgba is null)
            throw new GtaAssistantException(
                $"Can't decode '{target.Name}' to rebuild its mips.");

        // Downscale to the level-1 dimensions; EncodeMipChain builds the levels below from there.
        var nextWidth = Math.Max(1, target.Width / 2);
        var nextHeight = Math.Max(1, target.Height / 2);
        var (smaller, smallerW, smallerH) = TextureDecoder.Downscale(rgba, target.Width, target.Height, Math.Max(nextWidth, nextHeight));
        var smallerChain = BlockCompressor.EncodeMipChain(smaller, smallerW, smallerH, target.Format, target.Levels - 1);

        var full = new byte[level0.Length + smallerChain.Length];
        level0.CopyTo(full, 0);
        smallerChain.CopyTo(full, level0.Length);
        return full;
    }
}
