using System;
using System.Collections.Generic;
using MediaFoundation;

namespace ALVIREL.MIDETEC.CrsVideo.Internal.wmf
{
    /// <summary>
    /// Readable names for the attribute and media type GUIDs the binding declares.
    /// </summary>
    public static class MediaGuids
    {
        private static readonly Dictionary<Guid, string> s_names = new Dictionary<Guid, string>();

        static MediaGuids()
        {
            foreach (var type in new[] { typeof(MFAttributesClsid), typeof(MFMediaType) })
            {
                foreach (var field in type.GetFields())
                {
                    if (field.FieldType == typeof(Guid))
                    {
                        s_names.TryAdd((Guid)field.GetValue(null), field.Name);
                    }
                }
            }
        }

        /// <summary>
        /// Unknown GUIDs give their own text.
        /// </summary>
        public static string ConvertGuidToName(Guid guid)
        {
            return s_names.TryGetValue(guid, out string name) ? name : guid.ToString();
        }
    }
}
