/*
 * Builds the Elasticsearch index settings for the search indexer with NEST, covering shard count
 * and the analysis chain. Char filters rewrite the raw text, a tokenizer splits it, and token
 * filters then transform each token; custom analyzers link these steps together only by string
 * names. CreateIndexSettings combines the analyzer, char-filter and token-filter sets built by the
 * factory methods below. Every name used inside an analyzer must match a name registered in the
 * same settings, otherwise Elasticsearch rejects the index.
 */
using Nest;

namespace Briraria.Platform.Search.Indexer.Services.Indexer.Elastic
{
    public static class ElasticIndexSettingsExtensions
    {
        /// <summary>
        /// Формирует объект индекс сеттингс из переданных аргументов
        /// </summary>
        public static IndexSettingsDescriptor CreateIndexSettings(AnalyzersDescriptor analyzersDescriptor,
            CharFiltersDescriptor charFiltersDescriptor,
            TokenFiltersDescriptor tokenFiltersDescriptor)
        {
            // Each lambda ignores the descriptor NEST passes in and returns the prebuilt one, so
            // the caller's descriptors become the whole analysis section.
            return new IndexSettingsDescriptor()
                .Analysis((analysis) => analysis.Analyzers(analyzers => analyzersDescriptor)
                                                .CharFilters(charFilters => charFiltersDescriptor)
                                                .TokenFilters(tokenFilters => tokenFiltersDescriptor));
        }

        /// <summary>
        /// Формирует объект IndexSettings для создания новых индексов
        /// </summary>
        public static IndexSettingsDescriptor CreateIndexSettings(IndexBuildSettings indexBuildSettings)
        {
            // NumberOfShards is cast to int, so the configured value must fit in an int. The shard
            // count cannot change after the index is created.
            return new IndexSettingsDescriptor()
                .NumberOfShards((int)indexBuildSettings.CommonSettings.NumberOfShards)
                .Analysis((analysis) => analysis.Analyzers(analyzers => ElasticIndexSettingsExtensions.CreateAnalyzers())
                                                .CharFilters(charFilters => ElasticIndexSettingsExtensions.CreateCharFilters())
                                                .TokenFilters(tokenFilters => ElasticIndexSettingsExtensions.CreateTokenFilters(indexBuildSettings)));
        }

        /// <summary>
        /// Формирует набор char-фильтров
        /// </summary>
        public static CharFiltersDescriptor CreateCharFilters()
        {
            CharFiltersDescriptor filters = new CharFiltersDescriptor();
            // The returned descriptor is discarded, so this line relies on CreateYoFilter changing
            // the descriptor in place.
            filters.CreateYoFilter();

            return filters;
        }

        /// <summary>
        /// Формирует набор анализаторов, последовательно добавляя анализаторы используемые в работе
        /// </summary>
        public static AnalyzersDescriptor CreateAnalyzers()
        {
            AnalyzersDescriptor analyzers = new AnalyzersDescriptor();
            analyzers
                .CreateBrirariaTextAnalyzer()
                .CreateBrirariaTextAnalyzerNoMorphology()
                .CreateBrirariaClassifAnalyzer();            

            return analyzers;
        }

        /// <summary>
        /// Формирует анализатор BrirariaTextAnalyzer
        /// - стандартный токенайзер
        /// - стандартый лоуеркейс фильтер
        /// - m_word_delimiter_graph_filter
        /// - стоп-словари для русского и английского
        /// - для русского и английского словари hunspell
        /// </summary>
        public static AnalyzersDescriptor CreateBrirariaTextAnalyzer(this AnalyzersDescriptor descriptor)
        {
            // Lowercase runs first so the stop lists and hunspell dictionaries see lowercase
            // terms. Stop words are removed before hunspell, so stemming is never spent on them.
            return descriptor
                .Custom(ElasticAnalyzerDataContainer.BrirariaTextAnalyzer, c => c.Tokenizer("standard")
                .Filters(                    
                    "lowercase",
                    "m_word_delimiter_graph",
                    "russian_stop_words",
                    "english_stop_words",
                    "hunspell_ru_ru",
                    "hunspell_en_us")
                .CharFilters("yo_filter"));
        }

        /// <summary>
        /// Формирует анализатор BrirariaTextAnalyzerNoMorphology
        /// - стандартный токенайзер
        /// - стандартый лоуеркейс фильтер
        /// - m_word_delimiter_graph_filter
        /// </summary>
        public static AnalyzersDescriptor CreateBrirariaTextAnalyzerNoMorphology(this AnalyzersDescriptor descriptor)
        {
            // Has the same tokenizer, lowercasing and delimiter split as the text analyzer, but no
            // stop words or hunspell, so word forms stay exactly as written.
            return descriptor
                .Custom(ElasticAnalyzerDataContainer.BrirariaTextAnalyzerNoMorphology, c => c.Tokenizer("standard")
                .Filters(
                    "lowercase",
                    "m_word_delimiter_graph")
                .CharFilters("yo_filter"));
        }

        /// <summary>
        /// Формирует анализатор BrirariaClassifAnalyzer
        /// - стандартный токенайзер
        /// - стандартый лоуеркейс фильтер
        /// - m_word_delimiter_graph_classif
        /// </summary>
        public static AnalyzersDescriptor CreateBrirariaClassifAnalyzer(this AnalyzersDescriptor descriptor)
        {
            // Uses the classif delimiter filter, which keeps the unsplit token as well. For
            // "ab-12" it emits "ab-12", "ab" and "12".
            return descriptor
                .Custom(ElasticAnalyzerDataContainer.BrirariaClassifAnalyzer, c => c.Tokenizer("standard")
                .Filters(                   
                    "lowercase",
                    "m_word_delimiter_graph_classif")
                .CharFilters("yo_filter")
            );
        }

        /// <summary>
        /// The keyword tokenizer keeps the whole field value as one token. Before that,
        /// initials_pattern_replace_filter normalises initials, so that edge n-grams can be built
        /// for terms that contain a dot. This analyzer needs the initials, n-gram and condition
        /// filters from the methods below to be registered.
        /// </summary>
        public static AnalyzersDescriptor CreateBrirariaClassifIndexAnalyzer(this AnalyzersDescriptor descriptor)
        {
            return descriptor
                .Custom(ElasticAnalyzerDataContainer.BrirariaClassifIndexAnalyzer, c => c.Tokenizer("keyword")
                .Filters(
                    "lowercase",
                    "m_word_delimiter_graph_initial",
                    "ngram_condition_filter",
                    "initials_edge_ngram_condition_filter",
                    "remove_duplicates")
                .CharFilters("yo_filter", "initials_pattern_replace_filter")
            );
        }

        /// <summary>
        /// Matches the index analyzer but has no initials edge n-grams, so a query term is not
        /// expanded into its prefixes.
        /// </summary>
        public static AnalyzersDescriptor CreateBrirariaClassifQueryAnalyzer(this AnalyzersDescriptor descriptor)
        {
            return descriptor
                .Custom(ElasticAnalyzerDataContainer.BrirariaClassifQueryAnalyzer, c => c.Tokenizer("keyword")
                .Filters(
                    "lowercase",
                    "m_word_delimiter_graph_initial",
                    "ngram_condition_filter",
                    "remove_duplicates")
                .CharFilters("yo_filter", "initials_pattern_replace_filter")
            );
        }

        public static CharFiltersDescriptor CreateYoFilter(this CharFiltersDescriptor descriptor)
        {
            // Runs before tokenizing, so "ёлка" and "елка" give the same term both when indexing
            // and when searching.
            return descriptor
                .Mapping("yo_filter",
                      m => m
                      .Mappings(                          
                          "ё => е",
                          "Ё => Е")
                      );
        }
        public static CharFiltersDescriptor CreateInitialsPatternReplaceFilter(this CharFiltersDescriptor descriptor)
        {
            // A single letter preceded by whitespace, then one or two spaces, ". " or one or two
            // dots, then a single letter, and one optional trailing character are replaced by "
            // $1.$3 ". For example, "Ivanov I. P." becomes "Ivanov I.P ". An initial at the very
            // start of the text has no leading whitespace and does not match.
            return descriptor
                .PatternReplace("initials_pattern_replace_filter", m => m
                    .Pattern(@"\s(\p{L}{1})(\s{1,2}|\.\s|\.{1,2})(\p{L}{1})(.|\s)?")
                    .Replacement(" $1.$3 ")
                );
        }

        /// <summary>
        /// Формирует набор токен-фильров, последовательно добавляя токен-фильтры
        /// </summary>
        public static TokenFiltersDescriptor CreateTokenFilters(IndexBuildSettings indexBuildSettings)
        {
            TokenFiltersDescriptor tokenFilters = new TokenFiltersDescriptor();
            // "_english_" is Elasticsearch's built-in English stop list, while the Russian list
            // comes from the build settings. Hunspell filters need dictionaries for en_US and
            // ru_RU to be installed on the nodes.
            tokenFilters
                .Stop("english_stop_words", s => s.StopWords("_english_"))
                .Stop("russian_stop_words", s => s.StopWords(indexBuildSettings.AnalyzerSettings.RussianStopWords))
                .Hunspell("hunspell_en_us", h => h.Locale("en_US"))
                .Hunspell("hunspell_ru_ru", h => h.Locale("ru_RU"))

                .CreateMWordDelimiterGraph("m_word_delimiter_graph", "№ => ALPHA")
                .CreateMWordDelimiterGraphClassif("m_word_delimiter_graph_classif", "№ => ALPHA")
                .CreateCustomPatternReplace();

            return tokenFilters;
        }

        /// <summary>
        /// Splits tokens at punctuation and case or number boundaries, and emits only the parts
        /// without rejoining them.
        /// </summary>
        public static TokenFiltersDescriptor CreateMWordDelimiterGraph(this TokenFiltersDescriptor descriptor, string name, params string[] typeTable)
        {
            return descriptor
                .WordDelimiterGraph(name, w => w
                        .CatenateAll(false)
                        .PreserveOriginal(false)
                        .TypeTable(typeTable)
            );
        }

        public static TokenFiltersDescriptor CreateMWordDelimiterGraphClassif(this TokenFiltersDescriptor descriptor, string name, params string[] typeTable)
        {
            return descriptor
                .WordDelimiterGraph(name, w => w
                        .CatenateAll(false)
                        .PreserveOriginal(true)
                        .TypeTable(typeTable)
            );
        }

        public static TokenFiltersDescriptor CreateCustomPatternReplace(this TokenFiltersDescriptor descriptor)
        {
            // Deletes every space inside a token, so "a b" becomes "ab". This matters only for
            // tokens that can contain spaces, such as keyword-tokenized values.
            return descriptor
                .PatternReplace("pattern_remover", p => p.Pattern(@" ").Replacement(""));
        }

        #region Токен фильтры для эос-классиф
        public static TokenFiltersDescriptor CreateClassifEdgeNgramFilter(this TokenFiltersDescriptor descriptor)
        {
            // Emits prefixes of 1 to 50 characters. For example, "i.p" yields "i", "i." and "i.p".
            return descriptor
                .EdgeNGram("classif_edge_ngram_filter", (f) => f.MinGram(1).MaxGram(50));
        }

        public static TokenFiltersDescriptor CreateClassifNgramFilter(this TokenFiltersDescriptor descriptor)
        {
            // Emits every substring of 4 or 5 characters. For example, "сибирь" yields "сиби",
            // "ибир", "бирь", "сибир" and "ибирь".
            return descriptor
                .NGram("classif_ngram_filter", (f) => f.MinGram(4).MaxGram(5));
        }

        public static TokenFiltersDescriptor CreateInitialsEdgeNgramConditionFilter(this TokenFiltersDescriptor descriptor)
        {
            // The Painless script applies the edge n-gram filter only to tokens that contain a
            // dot, as initials do after the pattern replace. Other tokens pass through unchanged.
            return descriptor
                .Condition("initials_edge_ngram_condition_filter",
                (f) => f
                    .Filters("classif_edge_ngram_filter")
                    .Script("token.getTerm().toString().contains('.')"));
        }

        public static TokenFiltersDescriptor CreateNgramConditionFilter(this TokenFiltersDescriptor descriptor)
        {
            // Only tokens longer than 4 characters are split into n-grams. A 4-character token
            // such as "abcd" is kept whole, because it would yield only itself.
            return descriptor
                .Condition("ngram_condition_filter",
                (f) => f
                    .Filters("classif_ngram_filter")
                    .Script("token.getTerm().length() > 4"));
        }
        #endregion
    }
}
