/*
 * Keeps a shared registry of step converters, keyed by the old step type name each converter
 * reports. LoadConverters fills it by scanning public types that implement IStepConverter, and
 * GetConverterFor reads it, returning null when nothing is registered for a name.
 */
using TorveNor.Utilities;
using System;
using System.Collections.Concurrent;

namespace TorveNor.ProjectConversion
{
    public static class StepConverterTypeFactory
    {
        private static ConcurrentDictionary<String, IStepConverter> CONVERTER_DICTIONARY;

        public static IStepConverter GetConverterFor(String typeName)
        {
            if (CONVERTER_DICTIONARY == null || !CONVERTER_DICTIONARY.ContainsKey(typeName))
            {
                return null;
            }
            else
            {
                return CONVERTER_DICTIONARY[typeName];
            }

        }

        /// <summary>
        /// Runs on every upload. Each call creates fresh instances and overwrites existing entries,
        /// and when two converters report the same type name, the one found later wins.
        /// </summary>
        public static void LoadConverters()
        {
            if (CONVERTER_DICTIONARY == null)
            {
                CONVERTER_DICTIONARY = new ConcurrentDictionary<String,IStepConverter>();
            }
            lock (CONVERTER_DICTIONARY)
            {
                var allTypesAvailable = TypeUtilities.FindAllPublicTypes(typeof(IStepConverter));
                foreach (Type eachType in allTypesAvailable)
                {
                    IStepConverter createdConverter = (IStepConverter)Activator.CreateInstance(eachType);
                    CONVERTER_DICTIONARY[createdConverter.GetTypeICanConvertFrom()] = createdConverter;
                }
            }
        }
    }
}
