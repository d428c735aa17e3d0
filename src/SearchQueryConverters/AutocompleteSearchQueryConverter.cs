/*
 * Turns a free-text autocomplete query into a field-qualified query string, binding each word to
 * one or more property fields. ConvertAsync first refreshes the minimum-length setting. Verify
 * then collapses whitespace, drops double quotes and counts word characters. Finally
 * GetQueryExpression rewrites each word with the help of GetPropertyName and TryReplaceSymbols.
 * The cached settings live in instance fields that every call may overwrite.
 */
using Briraria.Platform.AppSettings;
using static Briraria.Platform.Search.Indexer.Services.Components.Metadata.SourceMetadata;
using Briraria.Platform.Search.Indexer.Services.Components.SearchQueryConverters;
using Briraria.Platform.Settings.Search.Indexer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Briraria.Platform.Search.Indexer.Services.Indexer.Elastic.SearchQueryConverters
{
    public class AutocompleteSearchQueryConverter : ISearchQueryConverter
    {
        private readonly IAppSettingsService _appSettingsService;
        private readonly Regex _regexForVerify;
        /// <summary>
        /// Matches each run without whitespace, so every word left after verification is rewritten
        /// on its own.
        /// </summary>
        private readonly Regex _regexReplace = new Regex(@"\S+", RegexOptions.Compiled);
        private SearchQueryConverterCfg _queryConverterCfg;
        private long _minLengthLetters;

        public AutocompleteSearchQueryConverter(IAppSettingsService appSettingsService)
        {
            _appSettingsService = appSettingsService;
            // Alternatives are tried in order: a whitespace run, a backslash, a double quote, a
            // non-word character not preceded by a backslash, then one word character. A backslash
            // is consumed on its own, so in "\-" the symbol fails the lookbehind, matches nothing
            // and stays unescaped.
            _regexForVerify = new Regex(@"(?<whitespace>\s+)|((?<spec>\\)|(?<nonsymb>[""])|(?<symbols>(?<!\\)\W)|(?<letter>\w{1}))", RegexOptions.Compiled);
        }

        public async Task<string> ConvertAsync(string sourceQuery, IReadOnlyList<Property> properties, CancellationToken cancellationToken = default)
        {
            await InitAsync(cancellationToken);
            var verificationResult = Verify(sourceQuery);

            // One property gives "field:term" per word; several give "(a:term OR b:term)".
            var replacer = properties.Count == 1
                ? new Func<string, string>(original => GetQueryExpression(properties[0], original))
                : new Func<string, string>(original => "(" + string.Join(" OR ", properties.Select(property => GetQueryExpression(property, original))) + ")");

            return _regexReplace.Replace(verificationResult, match => replacer(match.Value));
        }

        private string GetQueryExpression(Property property, string word)
        {
            var propertyName = GetPropertyName(property);
            var replaced = TryReplaceSymbols(word, out var replacedWord);
            // Words with unescaped symbols get them escaped and no wildcard, as do words passing
            // IsAlphaNumericOrNumeric; all others get a trailing "*". For property Title,
            // "foo-bar" becomes "title:foo\-bar".
            return (replaced || word.IsAlphaNumericOrNumeric())
                ? propertyName + ":" + replacedWord
                : propertyName + ":" + word + "*";
        }

        private static string GetPropertyName(Property property)
        {
            string name;
            if (property.IsBlob)
            {
                // A blob property is searched in its attachment content subfield: blob Document
                // gives "document.attachment.content" after GetFieldName.
                name = property.GetName + ".attachment.content";
            }
            else
            {
                name = property.GetName;
            }

            return name.GetFieldName();
        }

        private async Task InitAsync(CancellationToken cancellationToken)
        {
            var defaultConfig = await _appSettingsService.GetAsync<SearchQueryConverterCfg>(cancellationToken: cancellationToken);

            // Settings are fetched on every call, and the cache is replaced when it is unset or
            // differs; a missing configuration falls back to a default instance.
            if (_queryConverterCfg == null || defaultConfig != _queryConverterCfg)
            {
                _queryConverterCfg = defaultConfig ?? new SearchQueryConverterCfg();
                _minLengthLetters = _queryConverterCfg.GetAutocompleteMinLength();
            }
        }

        /// <summary>
        /// Проверка формата поискового запроса
        /// </summary>
        private string Verify(string sourceQuery)
        {
            // Only word characters count toward the minimum, while whitespace, backslashes and
            // symbols do not; with a minimum of 3, "a b" counts two and throws.
            var letterCounter = 0;

            var verified = _regexForVerify.Replace(sourceQuery, match =>
            {
                if (match.Groups["whitespace"].Success)
                {
                    return " ";
                }

                if (match.Groups["nonsymb"].Success)
                {
                    // Double quotes are removed outright rather than escaped.
                    return string.Empty;
                }

                if (match.Groups["letter"].Success)
                {
                    letterCounter++;
                }

                return match.Value;
            });

            if (letterCounter < _minLengthLetters)
            {
                throw new SearchQueryConverterException(Properties.Resources.FullTextQuerySyntaxError);
            }
            return verified;
        }

        private bool TryReplaceSymbols(string sourceQuery, out string replacedQuery)
        {
            var hasSymbols = false;
            // Reuses the verification pattern but rewrites only the symbols group, so letters,
            // backslashes and whitespace pass through.
            replacedQuery = _regexForVerify.Replace(sourceQuery, match =>
            {
                if (!match.Groups["symbols"].Success)
                {
                    return match.Value;
                }

                hasSymbols = true;
                return @"\" + match.Value;
            });

            return hasSymbols;
        }
    }
}
