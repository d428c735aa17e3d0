namespace Briraria.Platform.Settings.Search.Indexer;

/// <summary>
/// Конфигурация конвертора веб-запроса для полнотекстового поиска
/// </summary>
public class SearchQueryConverterCfg
{
    /// <summary>
    /// Шаблон для поиска символов-операторов ИЛИ
    /// </summary>
    public string OrCharactersPattern { get; init; }

    /// <summary>
    /// Шаблон для поиска символов-операторов НЕ
    /// </summary>
    public string NotCharactersPattern { get; init; }

    /// <summary>
    /// Шаблон для поиска буквенных символов в русской и латинской раскладке и цифр
    /// </summary>
    public string LetterPattern { get; init; }

    /// <summary>
    /// Шаблон для поиска символов-разделителей не буквенного характера
    /// </summary>
    public string SymbolPattern { get; init; }

    /// <summary>
    /// Минимальная длина подстроки после которой возможно применение альтернативного поиска с транслитом и в клавиатурной раскладке.
    /// он же мин. длина результата разрезания по пробелу для поиска как автодополнения.
    /// </summary>
    public long AutocompleteMinLength { get; init; }

    /// <inheritdoc cref="OrCharactersPattern"/>
    public string GetOrCharactersPattern()
    {
        // An empty string counts as not set, the same as null, so a configured pattern can never
        // be blank.
        if (!string.IsNullOrEmpty(OrCharactersPattern))
        {
            return OrCharactersPattern;
        }

        return OrCharactersPatternDefault;
    }

    /// <inheritdoc cref="NotCharactersPattern"/>
    public string GetNotCharactersPattern()
    {
        if (!string.IsNullOrEmpty(NotCharactersPattern))
        {
            return NotCharactersPattern;
        }

        return NotCharactersPatternDefault;
    }

    /// <inheritdoc cref="LetterPattern"/>
    public string GetLetterPattern()
    {
        if (!string.IsNullOrEmpty(LetterPattern))
        {
            return LetterPattern;
        }

        return LetterPatternDefault;
    }

    /// <inheritdoc cref="SymbolPattern"/>
    public string GetSymbolPattern()
    {
        if (!string.IsNullOrEmpty(SymbolPattern))
        {
            return SymbolPattern;
        }

        return SymbolPatternDefault;
    }

    /// <summary>
    /// Values below 1, including the unset zero, fall back to 4; 1 and above are used as given.
    /// </summary>
    public long GetAutocompleteMinLength()
    {
        if (AutocompleteMinLength < 1)
        {
            return AutocompleteMinLengthDefault;
        }

        return AutocompleteMinLength;
    }

    /// <summary>
    /// Regex-escaped so that the plus sign is matched literally rather than read as a quantifier.
    /// It must agree with the "+" symbol bound to OR in the query parser.
    /// </summary>
    private const string OrCharactersPatternDefault = @"\+";

    /// <summary>
    /// Must agree with the "!" symbol bound to NOT in the query parser.
    /// </summary>
    private const string NotCharactersPatternDefault = @"\!";

    /// <summary>
    /// Covers Cyrillic ё and Ё explicitly, because they lie outside the А-я range.
    /// </summary>
    private const string LetterPatternDefault = "[A-Za-zА-Яа-яёЁ0-9]";

    /// <summary>
    /// Inside the class, the hyphen, dollar sign, brackets and caret are escaped so they are read
    /// literally; an unescaped hyphen would form a range.
    /// </summary>
    private const string SymbolPatternDefault = @"[@/\-?#%\$`';=&|><{}\[\]\^~\.№:,_]";

    private const long AutocompleteMinLengthDefault = 4;
}
