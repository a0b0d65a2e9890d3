/*
 * Compiles a glob pattern into a linked list of PatternNode values and tests strings against it.
 * Initialize can be called again to reuse one instance for a new pattern. IsMatch passes the
 * stored case flag to MatchPattern. Patterns without wildcards are settled by plain string
 * compares. All others walk the node list in MatchFrom, which backtracks on '*'.
 */
using System;
using System.IO;

namespace AspHost
{
    /// <summary>
    /// Matches '*' and '?' glob patterns that contain no path separators. The pattern is compiled
    /// into a linked list of nodes that ends with an End node.
    /// </summary>
    internal class WildcardMatcher
    {
        /// <summary>
        /// BuildPattern uses these to find where a literal run ends.
        /// </summary>
        internal static readonly char[] WildcardChars = new char[] { '*', '?' };
        /// <summary>
        /// These are the platform's directory separators. BuildPattern throws if any of them
        /// appears in a pattern.
        /// </summary>
        internal static readonly char[] PathSeparators = new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
        /// <summary>
        /// This is the head of the compiled list. For the pattern "*" it is a single MatchAll node.
        /// </summary>
        private PatternNode filters;
        private bool ignoreCase;
        private bool hasWildcards;
        /// <summary>
        /// The raw pattern is kept unlowered for the no-wildcard compare in MatchPattern.
        /// </summary>
        private string pattern;
        /// <summary>
        /// Literal matches its Text, AnyChar matches one character and AnyRun matches any run. End
        /// requires that all input is used up, and MatchAll accepts the rest at once.
        /// </summary>
        private enum PatternKind
        {
            Literal,
            AnyChar,
            AnyRun,
            End,
            MatchAll,
        }
        private class PatternNode
        {
            public PatternKind Kind;
            public string Text;
            public PatternNode Next;

            public PatternNode(PatternKind kind)
            {
                this.Kind = kind;
                this.Text = null;
                this.Next = null;
            }
        }
        public WildcardMatcher(string vPath) : this(vPath, false)
        {
        }

        public WildcardMatcher(string vPath, bool icase)
        {
            this.Initialize(vPath, icase);
        }
        public void Initialize(string vPath, bool icase)
        {
            // This must be set before BuildPattern runs, because BuildPattern lowers literal text
            // based on it.
            this.ignoreCase = icase;
            this.pattern = vPath;
            this.BuildPattern(vPath);
        }

        public bool MatchPattern(string value, bool icase)
        {
            // When there are no wildcards, the pattern must equal either the whole value or its
            // last segment after '/'. For example, "a.ashx" matches "/app/a.ashx".
            if (!this.hasWildcards)
            {
                if (string.Compare(this.pattern, value, icase) == 0)
                {
                    return true;
                }
                // For the pattern "a.ashx" and the value "/app/a.ashx", the slash is at 4, so the
                // compare uses the substring from 5, which is "a.ashx".
                int num = value.LastIndexOf('/');
                if (num == -1)  // -1意味着不在应用目录中
                {
                    return false;
                }
                num++;
                // A value ending in '/' has an empty last segment, so it can't match.
                if (num == value.Length)
                {
                    return false;
                }
                return string.Compare(this.pattern, value.Substring(num), icase) == 0;
            }
            // On this path the case setting given to Initialize applies, not the icase argument.
            return this.MatchFrom(this.filters, value, 0);
        }
        public bool IsMatch(string value)
        {
            return this.MatchPattern(value, this.ignoreCase);
        }

        public bool HasWildcards
        {
            get
            {
                return this.hasWildcards;
            }
        }

        private void BuildPattern(string pat)
        {
            // A pattern containing '/' or '\' is rejected. IsItHandlerUrl strips only one leading
            // '/', so a handler path with deeper slashes throws here.
            if (pat == null || pat.IndexOfAny(PathSeparators) >= 0)  //模式中不能包含路径分隔符
            {
                throw new ArgumentException("Invalid search pattern: '" + pat + "'");
            }
            if (pat == "*")
            {
                this.filters = new PatternNode(PatternKind.MatchAll);
                this.hasWildcards = true;
                return;
            }
            this.filters = null;
            int i = 0;
            PatternNode last = null;
            while (i < pat.Length)
            {
                char c = pat[i];
                PatternNode node;
                if (c == '*')
                {
                    node = new PatternNode(PatternKind.AnyRun);
                    i++;
                    this.hasWildcards = true;
                }
                else if (c == '?')
                {
                    node = new PatternNode(PatternKind.AnyChar);
                    i++;
                    this.hasWildcards = true;
                }
                else
                {
                    node = new PatternNode(PatternKind.Literal);
                    // A literal runs up to the next wildcard. For example, "ab*c" builds Literal
                    // "ab", AnyRun, Literal "c" and then End.
                    int num = pat.IndexOfAny(WildcardChars, i);
                    if (num < 0)
                    {
                        num = pat.Length;
                    }
                    node.Text = pat.Substring(i, num - i);
                    if (this.ignoreCase)
                    {
                        // Literal text is lowered once when the pattern is built. MatchFrom lowers
                        // the input the same way.
                        node.Text = node.Text.ToLower();
                    }
                    i = num;
                }
                if (last == null)
                {
                    this.filters = node;
                }
                else
                {
                    last.Next = node;
                }
                last = node;
            }
            if (last == null)
            {
                // An empty pattern matches only an empty string.
                this.filters = new PatternNode(PatternKind.End);
                return;
            }
            last.Next = new PatternNode(PatternKind.End);
        }
        /// <summary>
        /// Walks the nodes from vPos and returns true on reaching MatchAll, or on reaching End with
        /// vPos at the end of vPath.
        /// </summary>
        private bool MatchFrom(PatternNode pf, string vPath, int vPos)
        {
            for (; pf != null; pf = pf.Next)
            {
                switch (pf.Kind)
                {
                    case PatternKind.MatchAll:
                        return true;
                    case PatternKind.End:
                        return vPos == vPath.Length;
                    case PatternKind.Literal:
                        int length = pf.Text.Length;

                        // Checked before Substring, which would throw if the literal ran past the
                        // end of the input.
                        if (vPos + length > vPath.Length)
                        {
                            return false;
                        }

                        string text = vPath.Substring(vPos, length);
                        if (this.ignoreCase)
                        {
                            text = text.ToLower();
                        }
                        if (text != pf.Text)
                        {
                            return false;
                        }

                        vPos += length;
                        continue;
                    case PatternKind.AnyChar:
                        // '?' consumes exactly one character and fails once it runs past the end.
                        vPos++;
                        if (vPos <= vPath.Length)
                        {
                            continue;
                        }
                        return false;
                    case PatternKind.AnyRun:
                        // '*' tries every split from zero characters up to the rest of the string,
                        // using backtracking recursion.
                        while (vPos <= vPath.Length)
                        {
                            // For "*.aspx" against "x.aspx", the split at 0 fails on ".aspx"
                            // versus "x.asp". The split at 1 matches ".aspx" and reaches End at 6.
                            if (this.MatchFrom(pf.Next, vPath, vPos))
                            {
                                return true;
                            }
                            vPos++;
                        }
                        return false;
                }
            }
            return true;
        }


    }
}
