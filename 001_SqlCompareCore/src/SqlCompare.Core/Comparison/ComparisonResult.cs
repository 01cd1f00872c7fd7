using SqlCompare.Core.Model;

namespace SqlCompare.Core.Comparison;

/// <summary>
/// One field-level substep of a comparison ("tablo adı: dbo.Orders' → '[dbo].[Orders]'",
/// "kolon ekle OrderDate: 'datetime' → 'datetime2(3)'",
/// "index 'IX_Orders_Date' DROP (yalnız target'ta)").
/// </summary>
public sealed record DetailDifference(
    string Path,
    DifferenceKind Kind,
    string? SourceValue,
    string? TargetValue
)
{
    /// <summary>Taraflardan herhangi biri çok satırlıysa true.</summary>
    public bool IsMultiline => (SourceValue?.Contains('\n') ?? false)
                            || (TargetValue?.Contains('\n') ?? false);
}

/// <summary>
/// Bir objede iki ortam arasında gördüğümüz tek farkın tipli sonucu — renderer'ın "type'a göre
/// grupla" demesini yalın operasyon yapabilen şekil (`result.Differences.Where(d => d.Type == X)`).
/// </summary>
public sealed class ObjectDifference
{
    public ObjectDifference(ObjectType type, string name, DifferenceKind kind)
    {
        Type = type;
        Name = name;
        Kind = kind;
    }

    public ObjectType Type { get; }
    public string Name { get; }
    public DifferenceKind Kind { get; }

    /// <summary>Bu objeye ait alan düzeyindeki alt farklar.</summary>
    public List<DetailDifference> Details { get; } = new();

    /// <summary>
    /// Serbest biçimli ek bilgi; anahtarlar büyük/küçük harf duyarsız ve sıralı tutulur.
    /// </summary>
    public SortedDictionary<string, string> Metadata { get; } = new(StringComparer.OrdinalIgnoreCase);

    public override string ToString() => $"{Kind} {Type} {Name} ({Details.Count} details)";
}

/// <summary>
/// Nesne tipi başına karşılaştırma sayımları.
/// </summary>
public sealed class ObjectTypeSummary
{
    public ObjectType Type { get; set; }
    public int SourceCount { get; set; }
    public int TargetCount { get; set; }
    public int OnlyInSource { get; set; }
    public int OnlyInTarget { get; set; }
    public int Different { get; set; }
    public int Identical { get; set; }

    /// <summary>
    /// Only-In-Source + Only-In-Target + Different.
    /// </summary>
    public int TotalDifferences => OnlyInSource + OnlyInTarget + Different;
}

/// <summary>
/// Bir comparison altında toplanan tüm veri.
/// </summary>
public sealed class ComparisonResult
{
    public string SourceName { get; set; } = "";
    public string TargetName { get; set; } = "";
    public DateTime ComparedAtUtc { get; set; } = DateTime.UtcNow;
    public ComparisonKind Kind { get; set; }

    /// <summary>
    /// Comparer'ların koyduğu sorted ek değerler.
    /// </summary>
    public SortedDictionary<string, string> Metadata { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Raporda gösterilecek warning'ler.
    /// </summary>
    public List<string> Warnings { get; } = new();

    /// <summary>
    /// Per-type summary sayaçları.
    /// </summary>
    public List<ObjectTypeSummary> Summary { get; } = new();

    public bool HasDifferences => Differences.Count > 0;

    /// <summary>Yalnız source'ta olan obje sayısı.</summary>
    public int OnlyInSourceCount
        => Differences.Count(static d => d.Kind == DifferenceKind.OnlyInSource);

    /// <summary>Yalnız target'ta olan obje sayısı.</summary>
    public int OnlyInTargetCount
        => Differences.Count(static d => d.Kind == DifferenceKind.OnlyInTarget);

    /// <summary>
    /// Verilen type'a ait Differences.
    /// </summary>
    public IEnumerable<ObjectDifference> DifferencesOf(ObjectType type)
        => Differences.Where(d => d.Type == type);

    public int DifferentCount
        => Differences.Count(static d => d.Kind == DifferenceKind.Different);

    /// <summary>
    /// Comparer'ların bulduğu fark listesi.
    /// </summary>
    public List<ObjectDifference> Differences { get; } = new();

    /// <summary>
    /// İki tarafta da aynı kalan object'ler.
    /// </summary>
    public List<(ObjectType Type, string Name)> IdenticalObjects { get; } = new();
}
