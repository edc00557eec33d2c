/// <summary>Stand-in of the engine's C# API: textures, images, fonts, style boxes and audio, holding their data and sizes but drawing and sounding nothing.</summary>
using System;
using System.Buffers.Binary;
using System.IO;

namespace Godot;

public class Image : Resource
{
    public enum Interpolation : long
    {
        Bilinear = 1,
        Lanczos = 4,
    }

    private int _width;
    private int _height;

    internal Image(int width, int height)
    {
        _width = width;
        _height = height;
    }

    /// <summary>An image of the size the file's PNG header gives (pixels are not decoded); null with an error when it can't be read.</summary>
    public static Image LoadFromFile(string path)
    {
        string file = ProjectSettings.GlobalizePath(path);
        try
        {
            using var stream = File.OpenRead(file);
            Span<byte> header = stackalloc byte[24];
            // Only the PNG signature is accepted, and only the size is read from its header;
            // Godot's Image.LoadFromFile also loads formats such as JPEG and WebP and decodes the
            // pixels.
            if (stream.Read(header) == 24 && header[..8].SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }))
            {
                return new Image(BinaryPrimitives.ReadInt32BigEndian(header[16..]), BinaryPrimitives.ReadInt32BigEndian(header[20..]));
            }
            GD.PushError($"Error loading image: '{path}' is not a PNG file.");
        }
        catch (IOException exception)
        {
            GD.PushError($"Error opening file '{path}': {exception.Message}");
        }
        return null;
    }

    public int GetWidth() => _width;
    public int GetHeight() => _height;
    public Vector2 GetSize() => new(_width, _height);
    public bool IsEmpty() => _width == 0 || _height == 0;

    /// <summary>
    /// Only the stored size changes and interpolation is ignored; Godot resamples the pixel data.
    /// </summary>
    public void Resize(int width, int height, Interpolation interpolation = Interpolation.Bilinear)
    {
        _width = width;
        _height = height;
    }
}

public class Texture2D : Resource
{
    private protected Image Image { get; init; }

    public int GetWidth() => Image.GetWidth();
    public int GetHeight() => Image.GetHeight();
    public Vector2 GetSize() => Image.GetSize();
    public Image GetImage() => new(Image.GetWidth(), Image.GetHeight());
}

public class ImageTexture : Texture2D
{
    public static ImageTexture CreateFromImage(Image image) => new() { Image = new Image(image.GetWidth(), image.GetHeight()) };
}

public class Font : Resource
{
}

public class StyleBox : Resource
{
    public float ContentMarginLeft { get; set; } = -1f;
    public float ContentMarginTop { get; set; } = -1f;
    public float ContentMarginRight { get; set; } = -1f;
    public float ContentMarginBottom { get; set; } = -1f;
}

public class StyleBoxFlat : StyleBox
{
    public Color BgColor { get; set; } = new(0.6f, 0.6f, 0.6f);
    public Color BorderColor { get; set; } = new(0.8f, 0.8f, 0.8f);
    public int BorderWidthLeft { get; set; }
    public int BorderWidthTop { get; set; }
    public int BorderWidthRight { get; set; }
    public int BorderWidthBottom { get; set; }
    public int CornerRadiusTopLeft { get; set; }
    public int CornerRadiusTopRight { get; set; }
    public int CornerRadiusBottomLeft { get; set; }
    public int CornerRadiusBottomRight { get; set; }
    public Color ShadowColor { get; set; } = new(0f, 0f, 0f, 0.6f);
    public Vector2 ShadowOffset { get; set; }
    public int ShadowSize { get; set; }
}

public class AudioStream : Resource
{
    /// <summary>The length in seconds; 0 when unknown or endless.</summary>
    public virtual double GetLength() => 0;
}

public class AudioStreamWav : AudioStream
{
    public enum FormatEnum : long
    {
        Format8Bits = 0,
        Format16Bits = 1,
    }

    public enum LoopModeEnum : long
    {
        Disabled = 0,
        Forward = 1,
    }

    public byte[] Data { get; set; } = System.Array.Empty<byte>();
    public FormatEnum Format { get; set; }
    public int LoopBegin { get; set; }
    public int LoopEnd { get; set; }
    public LoopModeEnum LoopMode { get; set; }
    public int MixRate { get; set; } = 44100;
    public bool Stereo { get; set; }

    /// <summary>The PCM data's duration; 0 (endless) when it loops.</summary>
    public override double GetLength()
    {
        int bytesPerFrame = (Format == FormatEnum.Format16Bits ? 2 : 1) * (Stereo ? 2 : 1);
        return LoopMode != LoopModeEnum.Disabled || MixRate <= 0 ? 0 : (double)Data.Length / bytesPerFrame / MixRate;
    }
}

public class AudioStreamMP3 : AudioStream
{
}

public class AudioStreamOggVorbis : AudioStream
{
}

/// <summary>Plays nothing audible: it tracks the playback position and stops when a stream of known length ends.</summary>
public class AudioStreamPlayer : Node
{
    private double _position;
    private bool _playing;

    public AudioStream Stream { get; set; }
    public float VolumeDb { get; set; }
    public float PitchScale { get; set; } = 1f;

    public bool Playing
    {
        get => _playing;
        set
        {
            if (value)
            {
                Play();
            }
            else
            {
                _playing = false;
            }
        }
    }

    public void Play(float fromPosition = 0f)
    {
        if (!IsInsideTree())
        {
            GD.PushError("Playback can only happen when a node is inside the scene tree.");
            return;
        }
        if (Stream != null)
        {
            _position = fromPosition;
            _playing = true;
        }
    }

    internal override void ProcessInternal(double delta)
    {
        if (!_playing)
        {
            return;
        }
        _position += delta * PitchScale;
        double length = Stream?.GetLength() ?? 0;
        if (length > 0 && _position >= length)
        {
            // Playback just stops here, with no finished signal, which Godot's AudioStreamPlayer
            // emits at the end of a stream.
            _playing = false;
        }
    }
}
