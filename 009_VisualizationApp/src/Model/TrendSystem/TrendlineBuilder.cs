/*
 * Converts value descriptors into trend lines. Each descriptor is first dropped by its category,
 * with a wider set dropped for live trends than for import, and then by its descriptor type.
 * Survivors get an id, a caption and a unit resolved through a language manager, and the trend
 * line class is chosen from the descriptor's runtime type. One constructor takes a live language
 * manager and its cache key. The other wraps an imported text map in a nested adapter that answers
 * text lookups from that map and forwards every other language call to the ILanguageManager
 * registered in SimpleIoc.Default.
 */
using Communication;
using Communication.Common.Caching;
using Communication.Common.Data;
using Communication.Common.Data.Text;
using Communication.Common.Values;
using Communication.Common.Values.Descriptor;
using Communication.Plugin;
using GalaSoft.MvvmLight.Ioc;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Visualization.App.Model.Common.Localization;


namespace Visualization.App.Model.TrendSystem
{
    /// <summary>
    /// Tranforms a collection of <see cref="IValueDescriptor"/> to <see cref="ITrendLine"/>
    /// </summary>
    class TrendlineBuilder
    {
        /// <summary>
        /// Types without a trend number: menus are string value descriptors with no value of their
        /// own, and a heating-time schedule holds time frames.
        /// </summary>
        private readonly static IReadOnlyList< DescriptorType> FILTER_VALUE_TYPES = new List<DescriptorType> { DescriptorType.Currency, DescriptorType.StringSelection, DescriptorType.TimeSchedule, DescriptorType.StringValue };
        /// <summary>
        /// Categories dropped when building trends for import.
        /// </summary>
        private readonly static IReadOnlyList<ValueCategory > FILTER_CATEGORIES_IMPORT_TREND =  new List<ValueCategory> { ValueCategory.AppInternals_CustomImpulse, ValueCategory.AppInternals_Counter , ValueCategory.Internal };
        /// <summary>
        /// The live filter is the import filter plus State, so every category dropped for import
        /// is also dropped for live trends.
        /// </summary>
        private readonly static IReadOnlyList<ValueCategory > FILTER_CATEGORIES_LIVE_TREND = new List<ValueCategory>(FILTER_CATEGORIES_IMPORT_TREND) {ValueCategory.State};


        private readonly string? _SourceId;
        private readonly ILanguageManager _LanguageManager;
        /// <summary>
        /// Passed on every text lookup. The import constructor leaves it at default, and the
        /// adapter ignores it anyway.
        /// </summary>
        private readonly ConnectionCacheKey _LanguageManagerCacheKey;


      

       
      
        /// <summary>
        /// Builds trends for a live source, where texts come from the given language manager under
        /// the given connection cache key.
        /// </summary>
        public TrendlineBuilder(string sourceId, ILanguageManager languageManager, ConnectionCacheKey languageManagerCacheKey)
        {
            this._SourceId = sourceId ?? throw new ArgumentNullException(nameof(sourceId));
            this._LanguageManager = languageManager ?? throw new ArgumentNullException(nameof(languageManager));
            this._LanguageManagerCacheKey = languageManagerCacheKey;
        }


        /// <summary>
        /// Builds trends from imported data, where texts come from the supplied text map instead of
        /// a live language manager.
        /// </summary>
        public TrendlineBuilder(string sourceId, IReadOnlyDictionary<TextId, string> importLanguageFile)
        {
            this._SourceId = sourceId ?? throw new ArgumentNullException(nameof(sourceId));
            if (importLanguageFile is null)
            {
                throw new ArgumentNullException(nameof(importLanguageFile));
            }
            this._LanguageManager = new LanguageFileWrapper(importLanguageFile);
            this._LanguageManagerCacheKey = default(ConnectionCacheKey);
        }


        /// <summary>
        /// Returns null when the descriptor is null, its category or descriptor type is filtered
        /// out, or the chosen id is blank. Otherwise it returns a trend line carrying the source
        /// id, id, caption, unit, category, the caller's sortIndex and the descriptor's default
        /// trend scale.
        /// </summary>
        public ITrendLine? ConvertDescriptorToTrendline(IValueDescriptor descriptor, int sortIndex, bool isForImport, bool useNameInsteadId = false)
        {
            if (descriptor is null)
            {
                return null;
            }

            // The filter depends on the mode: a State descriptor passes for import but is dropped
            // for a live trend.
            if (isForImport)
            {
                if (FILTER_CATEGORIES_IMPORT_TREND.Contains(descriptor.ValueCategory))
                {
                    return null;
                }
            }
            else
            {
                if (FILTER_CATEGORIES_LIVE_TREND.Contains(descriptor.ValueCategory))
                {
                    return null;
                }
            }

            // The type filter applies in both modes, after the category check.
            if(FILTER_VALUE_TYPES.Contains(descriptor.DescriptorType))
            {
                return null;
            }
            
            string sourceId = this._SourceId;
            // With useNameInsteadId the descriptor's Name becomes the trend's value id, so an
            // empty Name rejects the descriptor even when Id is set.
            string valueId = useNameInsteadId ? descriptor.Name : descriptor.Id;
            ValueCategory valueCategory = descriptor.ValueCategory;
            TrendScaleInfo trendScale = descriptor.DefaultTrendScaleInfo;

            if (string.IsNullOrWhiteSpace(valueId))
            {
                Logging.Logger.Default().Error($"[{nameof(TrendlineBuilder)}.{nameof(ConvertDescriptorToTrendline)}] Value ID was null or empty. {nameof(useNameInsteadId)}={useNameInsteadId}");
                return null;
            }

            // captions and units from language files
            string unit = this.ResolveUnit(descriptor.UnitTextId);
            // Prefers the fully qualified caption text id. If both ids are null, ResolveCaption
            // yields "?".
            ITextId? finalKey = descriptor.FullQualifiedCaptionTextId ?? descriptor.CaptionTextId;
            string caption = this.ResolveCaption(finalKey);


             // Arms are tried in order and the first match wins. A string selection gets a
             // StringListTrendLine with the language manager, cache key and a map from each
             // possible value's key to its text id. Any descriptor matching none of the typed arms
             // becomes a Numeric trend line.
             return descriptor switch
             {
                    StringSelectionValueDescriptor stringValue => new StringListTrendLine(sourceId, valueId, caption, unit, valueCategory, sortIndex, trendScale, this._LanguageManager, this._LanguageManagerCacheKey, stringValue.PossibleValues.ToDictionary(x => x.Key, x=> x.Value.TextId)) ,
                    DigitalValueDescriptor _ => new TrendLine(sourceId, valueId, caption, ITrendLine.Type.Digital, unit, valueCategory, sortIndex, trendScale),
                    BooleanValueDescriptor _ => new TrendLine(sourceId, valueId, caption, ITrendLine.Type.Boolean , unit, valueCategory, sortIndex, trendScale),
                    IntStringPairValueDescriptor _ => new TrendLine(sourceId, valueId, caption, ITrendLine.Type.IntStringPair , unit, valueCategory, sortIndex, trendScale),
                    _ => new TrendLine(sourceId, valueId, caption, ITrendLine.Type.Numeric , unit, valueCategory, sortIndex, trendScale),
             };
        }
    

        /// <summary>
        /// A null unit key gives an empty unit rather than a placeholder.
        /// </summary>
        private string ResolveUnit(ITextId key)
        {
            if(key is null)
            {
                return string.Empty;
            }
            return this._LanguageManager.GetString(key, this._LanguageManagerCacheKey);
        }

        /// <summary>
        /// A null key gives "?". If the lookup returns blank text, the key's own ToString is used,
        /// and "?" again if that is null, so a caption is never null.
        /// </summary>
        private string ResolveCaption(ITextId key)
        {
            if (key is null)
            {
                return "?";
            }
            string caption = this._LanguageManager.GetString(key, this._LanguageManagerCacheKey);
            if (string.IsNullOrWhiteSpace(caption))
            {
                caption = key.ToString() ?? "?";
            }
           return caption;
        }
    


        /// <summary>
        /// Language manager for imported data. Only GetString(ITextId) reads the imported map;
        /// every other member looks up the registered ILanguageManager on each call and delegates
        /// to it.
        /// </summary>
        class LanguageFileWrapper : ILanguageManager , ILanguageFileHandler , ILanguageFileResolver
        {
            private readonly IReadOnlyDictionary<TextId, string> _TextsMap;
            public LanguageFileWrapper(IReadOnlyDictionary<TextId, string> textsMap) 
            {
                this._TextsMap = textsMap;
            }

 

            /// <summary>
            /// Forwarded unchanged to the registered manager; the imported map plays no part.
            /// </summary>
            public bool ShouldLoadLanguageFile(ConnectionCacheKey forCacheKey, Language language)
            {
                var real = SimpleIoc.Default.GetInstance<ILanguageManager>();
                return real.ShouldLoadLanguageFile(forCacheKey, language);
            }

            public bool OnLanguageFileReceived(ConnectionCacheKey cacheKey, Language language, IReadOnlyDictionary<TextId, string> languageFile)
            {
                var real = SimpleIoc.Default.GetInstance<ILanguageManager>(); 
                return real.OnLanguageFileReceived(cacheKey, language, languageFile);
            }

            /// <summary>
            /// The cache key argument is ignored because all texts come from the single imported
            /// map. AppResourceTextId keys resolve on their own without the map.
            /// </summary>
            public string GetString(ITextId resourceKey, ConnectionCacheKey _)
            {
                if(resourceKey is null)
                {
                    return string.Empty;
                }
                if(resourceKey is AppResourceTextId appResourceKey)
                {
                   return  appResourceKey.ResolveText();
                }
                return resourceKey.ResolveText(this._TextsMap, textId =>
                {
                    // The callback runs for keys missing from the map. A TextId falls back to its
                    // raw Key, except keys starting with "unit_" (ordinal comparison), which give
                    // an empty string. For example, a missing "unit_bar" gives "" while a missing
                    // "flow_temp" gives "flow_temp". Any other ITextId gives an empty string.
                    if (textId is TextId shouldBeStringKey)
                    {
                        // fallback to the key as text... if it looks like a key
                        if( shouldBeStringKey.Key.StartsWith("unit_", StringComparison.Ordinal))
                        {
                            // never the key as unit
                            return string.Empty;
                        }
                        return shouldBeStringKey.Key;
                    }
                    return string.Empty;
                });
            }
             /// <summary>
             /// Plain string keys never touch the imported map.
             /// </summary>
             public string GetString(string resourceKey)
            {
                return SimpleIoc.Default.GetInstance<ILanguageManager>().GetString(resourceKey);
            }

            /// <summary>
            /// Handlers are attached to and removed from the registered manager's event, so that
            /// manager raises them, not the wrapper.
            /// </summary>
            public event EventHandler LanguageChanged
            {
                add
                {
                    SimpleIoc.Default.GetInstance<ILanguageManager>().LanguageChanged += value;
                }
                remove
                {
                    SimpleIoc.Default.GetInstance<ILanguageManager>().LanguageChanged -= value;
                }
            }

            /// <summary>
            /// Region and culture queries and changes all act on the registered manager.
            /// </summary>
            public RegionInfo GetRegionInfo()
            {
                return SimpleIoc.Default.GetInstance<ILanguageManager>().GetRegionInfo();
            }

            public CultureInfo GetCulture()
            {
                return SimpleIoc.Default.GetInstance<ILanguageManager>().GetCulture();
            }

            public void SetCulture(CultureInfo cultureInfo)
            {
                SimpleIoc.Default.GetInstance<ILanguageManager>().SetCulture(cultureInfo);
            }
        }






    }
}
