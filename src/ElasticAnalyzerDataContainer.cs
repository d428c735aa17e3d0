/*
 * Static names and type tables shared by the Elastic indexing code: analyzer name constants, an
 * ingest value path, the CLR types accepted for mappings, and three numeric type groups that
 * NumberTypes joins.
 */
using System;
using System.Linq;

namespace Briraria.Platform.Search.Indexer.Services.Indexer.Elastic;

/// <summary>
/// Мы не можем создать анализатор из intellij(это платная функция) поэтому он создан кодом
/// </summary>
public static class ElasticAnalyzerDataContainer
{
    public const string BrirariaTextAnalyzer = "BrirariaTextAnalyzer";
    public const string BrirariaClassifAnalyzer = "BrirariaClassifAnalyzer";
    public const string BrirariaTextAnalyzerNoMorphology = "BrirariaTextAnalyzerNoMorphology";

    public const string BrirariaClassifIndexAnalyzer = "BrirariaClassifIndexAnalyzer";
    public const string BrirariaClassifQueryAnalyzer = "BrirariaClassifQueryAnalyzer";

    public const string IngestValue = "_ingest._value";

    /// <summary>
    /// Only these five types count as supported for mappings; float, double, decimal and the
    /// unsigned group are not among them.
    /// </summary>
    public static readonly Type[] SupportedMappingTypes = new Type[]
        { typeof(string), typeof(short), typeof(int), typeof(long), typeof(DateTime) };

    public const string NumberType = "long";

    /// <summary>
    /// Each read builds a new array in the order double, long, unsigned (3 + 4 + 5 = 12 entries),
    /// so it reflects any reassignment of the three fields.
    /// </summary>
    public static Type[] NumberTypes =>
        DoubleTypes.Concat(LongTypes).Concat(UnsignedLongTypes).ToArray();

    public static Type[] LongTypes = new Type[]
        { typeof(short), typeof(int), typeof(long), typeof(nint) };

    public static Type[] DoubleTypes = new Type[]
        { typeof(float), typeof(double), typeof(decimal) };

    public static Type[] UnsignedLongTypes = new Type[]
    {
        typeof(sbyte), typeof(ushort), typeof(uint), typeof(ulong), typeof(nuint),
    };
}
