/*
 * An immutable record holds the image size, an ordered annotation list and an optional crop, and
 * every edit returns a new Document through a with-expression. List order is stacking order: the
 * last item is the topmost, which TopmostAt, BringToFront and SendToBack all rely on. Edits that
 * find nothing to change return the same instance, which lets History.Push skip recording an undo
 * step. DocumentFile is the JSON shape, and DocumentJson converts between it and Document, writing
 * enums as strings and omitting null values.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dorverex.Core.Geometry;

namespace Dorverex.Core.Annotations;

/// <summary>Immutable document model: the image size + annotations + crop. Mutating tools replace the instance so undo/redo is a stack of snapshots.</summary>
public sealed record Document(int Width, int Height, ImmutableList<Annotation> Annotations, Box? Crop = null)
{
    public static Document Empty(int width, int height) => new(width, height, ImmutableList<Annotation>.Empty);

    /// <summary>The output rect: crop if set, else the whole image.</summary>
    public Box OutputBounds => Crop ?? new Box(0, 0, Width, Height);

    public Annotation? Find(Guid id) => Annotations.FirstOrDefault(a => a.Id == id);
    public int IndexOf(Guid id) => Annotations.FindIndex(a => a.Id == id);

    public Document Add(Annotation a) => this with { Annotations = Annotations.Add(a) };
    /// <summary>
    /// An unknown id returns this same instance rather than a copy, so pushing the result adds no
    /// undo step.
    /// </summary>
    public Document Remove(Guid id) => IndexOf(id) is var i && i >= 0 ? this with { Annotations = Annotations.RemoveAt(i) } : this;
    /// <summary>
    /// Acts as an upsert: an annotation whose Id is not yet in the list is appended, which puts it
    /// on top.
    /// </summary>
    public Document Replace(Annotation a) => IndexOf(a.Id) is var i && i >= 0 ? this with { Annotations = Annotations.SetItem(i, a) } : Add(a);
    /// <summary>
    /// Moving the item to the end of the list makes it the first candidate in TopmostAt.
    /// </summary>
    public Document BringToFront(Guid id) => Find(id) is { } a ? this with { Annotations = Annotations.Remove(a).Add(a) } : this;
    public Document SendToBack(Guid id) => Find(id) is { } a ? this with { Annotations = Annotations.Remove(a).Insert(0, a) } : this;
    public Document WithCrop(Box? crop)
    {
        // Passing null clears the crop.
        if (crop is not { } c) return this with { Crop = null };
        var b = c.Normalized();
        b = b.Intersect(new Box(0, 0, Width, Height));
        b = b.Round();
        // A crop that collapses below one unit after clipping and rounding is ignored, leaving the
        // document unchanged.
        if (b.W < 1 || b.H < 1) return this;
        // A crop covering the whole image is stored as null, e.g. on a 1920x1080 image a crop of
        // (-10,-10,2000,1200) clips to (0,0,1920,1080) and clears Crop.
        return b.X == 0 && b.Y == 0 && b.W == Width && b.H == Height ? this with { Crop = null } : this with { Crop = b };
    }

    /// <summary>
    /// Gaps are not filled: with steps 1 and 3 present the next number is 4, and with no steps it
    /// is 1.
    /// </summary>
    public int NextStepNumber => Annotations.OfType<StepAnnotation>().Select(s => s.Number).DefaultIfEmpty(0).Max() + 1;

    /// <summary>
    /// Scans from the end of the list so the frontmost hit wins; returns null when nothing is under
    /// the point.
    /// </summary>
    public Annotation? TopmostAt(Pt p, double tolerance)
    {
        for (int i = Annotations.Count - 1; i >= 0; i--)
            if (HitTest.Hits(Annotations[i], p, tolerance)) return Annotations[i];
        return null;
    }
}

/// <summary>On-disk shape (schema v1).</summary>
public sealed class DocumentFile
{
    /// <summary>
    /// Written as 1 on save; Deserialize does not check it.
    /// </summary>
    public int Version { get; set; } = 1;
    public string Image { get; set; } = "";
    public int Width { get; set; }
    public int Height { get; set; }
    public Box? Crop { get; set; }
    public List<Annotation> Annotations { get; set; } = [];
    public DateTime Modified { get; set; } = DateTime.UtcNow;
}

public static class DocumentJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    public static string Serialize(Document doc, string imageName) => JsonSerializer.Serialize(new DocumentFile
    {
        Image = imageName, Width = doc.Width, Height = doc.Height, Crop = doc.Crop, Annotations = doc.Annotations.ToList(),
    }, Options);

    public static (Document Doc, string Image) Deserialize(string json)
    {
        // A JSON body of literal null deserializes to null and is reported as an empty file.
        var file = JsonSerializer.Deserialize<DocumentFile>(json, Options) ?? throw new InvalidDataException("Empty document file.");
        return (new Document(file.Width, file.Height, [.. file.Annotations], file.Crop), file.Image);
    }
}
