/*
 * Lazily builds, for each (style, strength) pair, a processed copy of the whole captured image as
 * an Avalonia bitmap and keeps it for later draws. The cache owns every bitmap it returns, and
 * Dispose releases all of them.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media.Imaging;
using Dorverex.App.Services;
using Dorverex.Core.Annotations;
using Dorverex.Core.Capture;

namespace Dorverex.App.Rendering;

/// <summary>Builds the full-image-size blurred/pixelated bitmap once per style+strength.</summary>
public sealed class EffectCache : IDisposable
{
    private readonly CapturedImage _source;
    private readonly Dictionary<(BlurStyle style, int strength), Bitmap> _cache = new();

    public EffectCache(CapturedImage source) => _source = source;

    public Bitmap Get(BlurStyle style, int strength)
    {
        // Clamping happens before keying, so strengths 0 and 1 share an entry, as do 64 and 100.
        strength = Math.Clamp(strength, 1, 64);
        var key = (style, strength);
        if (_cache.TryGetValue(key, out Bitmap? b)) return b;
        // Pixelate gets a value of at least 2; blur gets strength / 2 + 1, so 12 passes 7.
        CapturedImage processed = style == BlurStyle.Pixelate
            ? ImageCodec.Pixelate(_source, Math.Max(2, strength))
            : ImageCodec.Blur(_source, strength / 2.0 + 1);
        b = ImageCodec.ToAvalonia(processed);
        _cache[key] = b;
        return b;
    }

    public void Dispose()
    {
        foreach (Bitmap b in _cache.Values) b.Dispose();
        _cache.Clear();
    }
}
