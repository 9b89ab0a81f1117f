/*
 * Holds version-control Id keyword strings attached to the assembly and strips the keyword markers
 * on construction. The remainder can be split into file name, revision, date-time and author. The
 * static properties read every such attribute from the executing assembly and return either the
 * raw strings or parsed Id objects, each list sorted. Parsing is redone on each ParsedSvnId read,
 * so a malformed string throws only when it is parsed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace brabevex
{
    namespace Stm32
    {
        /// <summary>
        /// Subversion attribute.
        /// </summary>
        [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
        class SvnAttribute : Attribute
        {
            #region Id class

            /// <summary>
            /// Parsed information about the Subversion Id keyword.
            /// </summary>
            /// <remarks>
            /// The subversion keyword has the form "$Id: filename revision date time author $".
            /// </remarks>
            public class Id
            {
                public string FileName { get; set; }
                public int Revision { get; set; }
                public DateTime DateTime { get; set; }
                public string Author { get; set; }
                
                /// <summary>
                /// Joins the four fields with spaces; DateTime is printed in the current culture's
                /// default format.
                /// </summary>
                public override string ToString()
                {
                    return String.Format("{0} {1} {2} {3}", 
                                         this.FileName, 
                                         this.Revision,
                                         this.DateTime,
                                         this.Author);
                }
            }

            #endregion

            #region Members

            private readonly string m_svn_id;

            #endregion

            #region Constructors / Destructors

            public SvnAttribute(string svn_id)
            {
                // Replace removes every occurrence, not only those at the ends, so "$Id: a.cs 7 d
                // t x $" becomes "a.cs 7 d t x".
                m_svn_id = svn_id.Replace("$Id: ", "");
                m_svn_id = m_svn_id.Replace(" $", "");
            }

            #endregion

            #region Properties

            /// <summary>
            /// Gets the raw Subversion Id.
            /// </summary>
            public string SvnId
            {
                get { return m_svn_id; }
            }

            /// <summary>
            /// Gets the parsed Subversion Id.
            /// </summary>
            public Id ParsedSvnId
            {
                get 
                {
                    // Splits on single spaces and expects at least five fields. Fewer fields throw
                    // IndexOutOfRangeException, and a non-numeric revision throws FormatException.
                    // Fields 2 and 3 are joined with "T" into one date-time string for
                    // DateTime.Parse.
                    string[] fields = m_svn_id.Split(' ');

                    return new Id
                    {
                        FileName = fields[0],
                        Revision = Int32.Parse(fields[1]),
                        DateTime = DateTime.Parse(fields[2] + "T" + fields[3]),
                        Author = fields[4]
                    };
                }
            }

            #endregion

            #region Static functions

            private static SvnAttribute[] GetAttributes()
            {
                Type attr = typeof(SvnAttribute);
                // Reads the assembly-level attributes of the assembly containing this code;
                // AllowMultiple lets it carry many of them.
                Object[] attrs = Assembly.GetExecutingAssembly().GetCustomAttributes(attr, false);
                var svn_attrs = new List<SvnAttribute>();

                foreach (Object obj in attrs)
                {
                    SvnAttribute svn_attr = obj as SvnAttribute;
                    if (svn_attr != null)
                        svn_attrs.Add(svn_attr);
                }

                return svn_attrs.ToArray();
            }

            /// <summary>
            /// Gets a sorted list of all raw Subversion Ids in the assembly.
            /// </summary>
            public static string[] AllSvnIds
            {
                get
                {
                    var ids = new List<string>();

                    foreach (var attr in GetAttributes())
                        ids.Add(attr.SvnId);

                    // Uses the default string ordering, which is culture-sensitive.
                    ids.Sort();

                    return ids.ToArray();
                }
            }

            /// <summary>
            /// Gets a sorted list of all parsed Subversion Ids in the assembly.
            /// </summary>
            public static Id[] AllParsedSvnIds
            {
                get
                {
                    var ids = new List<Id>();

                    foreach (var attr in GetAttributes())
                        ids.Add(attr.ParsedSvnId);

                    // Orders by file name only. If any Id fails to parse, the whole property
                    // throws.
                    ids.Sort((id1, id2) => { return id1.FileName.CompareTo(id2.FileName); });

                    return ids.ToArray();
                }
            }

            #endregion
        }
    }
}
