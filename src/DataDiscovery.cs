using OneDriveClassifier;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using XMLManager;

namespace DDEngine
{
    /// <summary>
    /// The pattern classifier: finds the profile's patterns in a text. Each pattern name is looked
    /// for once, with its first definition in the profile's templates.
    /// </summary>
    public class DataDiscovery : IDisposable
    {
        private readonly int m_ProfileId;
        private readonly List<KeyValuePair<Pattern, Regex>> m_Patterns;

        /// <summary>
        /// A pattern whose expression is not a valid regular expression throws here.
        /// </summary>
        public DataDiscovery(Profile profile)
        {
            m_ProfileId = profile.ProfileID;
            m_Patterns = profile.Templates.TemplateList.SelectMany(t => t.Tags.TagList).SelectMany(t => t.Patterns.PatternList)
                .GroupBy(p => p.Name).Select(g => new KeyValuePair<Pattern, Regex>(g.First(), new Regex(g.First().Expression))).ToList();
        }

        /// <summary>
        /// Returns one PatternDDC per pattern found, with the number of its matches in the text.
        /// </summary>
        public PatternCollection Classify(string text, string filePath, string serverName)
        {
            List<PatternDDC> found = new List<PatternDDC>();
            foreach (var pattern in m_Patterns)
            {
                int count = pattern.Value.Matches(text).Count;
                if (count > 0)
                {
                    found.Add(new PatternDDC { Name = pattern.Key.Name, RiskLevel = pattern.Key.RiskLevel, Count = count, Confidence = pattern.Key.Confidence });
                }
            }
            return new PatternCollection { Patterns = found.ToArray(), ProfileId = m_ProfileId, FilePath = filePath, ServerName = serverName };
        }

        public void Dispose()
        {
        }
    }
}
