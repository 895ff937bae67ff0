// Stand-in for Windows Search (the search folder factory and the structured query parser): the condition
// matches names that contain the query text, ignoring case; the search folder holds the matches under the
// scope, recursively.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ShellAPI
{
    sealed class NameCondition : ICondition
    {
        public readonly string Text;
        public NameCondition(string text) { Text = text ?? string.Empty; }
        public bool Matches(ShellItem item) => item.Display.IndexOf(Text, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    sealed class QuerySolution : IQuerySolution
    {
        readonly ICondition _condition;
        public QuerySolution(ICondition condition) { _condition = condition; }

        public uint GetQuery(out ICondition ppQueryNode, out IEntity ppMainType)
        {
            ppQueryNode = _condition;
            ppMainType = null;
            return ShellItem.S_OK;
        }
    }

    /// <summary>Reads the whole input as one name to look for; options are accepted and change nothing.</summary>
    sealed class QueryParser : IQueryParser
    {
        public uint Parse(string pszInputString, object pCustomProperties, out IQuerySolution ppSolution)
        {
            ppSolution = new QuerySolution(new NameCondition(pszInputString));
            return ShellItem.S_OK;
        }

        public uint SetMultiOption(STRUCTURED_QUERY_MULTIOPTION option, string pszOptionKey, ref PropVariant pOptionValue) => ShellItem.S_OK;
    }

    sealed class QueryParserManager : IQueryParserManager
    {
        public uint CreateLoadedParser(string pszCatalog, ushort langidForKeywords, ref Guid riid, out IQueryParser ppQueryParser)
        {
            ppQueryParser = new QueryParser();
            return ShellItem.S_OK;
        }

        public uint InitializeOptions(bool fUnderstandNQS, bool fAutoWildCard, IQueryParser pQueryParser) => ShellItem.S_OK;
    }

    sealed class SearchFolderItemFactory : ISearchFolderItemFactory
    {
        List<ShellItem> _scope = new List<ShellItem>();
        NameCondition _condition;

        public uint SetScope(IShellItemArray psiaScope)
        {
            psiaScope.GetCount(out uint count);
            _scope = new List<ShellItem>();
            for (uint i = 0; i < count; i++)
            {
                psiaScope.GetItemAt(i, out IShellItem item);
                if (item is ShellItem shellItem) _scope.Add(shellItem);
            }
            return ShellItem.S_OK;
        }

        public uint SetCondition(ICondition pCondition)
        {
            _condition = pCondition as NameCondition;
            return _condition == null ? 0x80070057 : ShellItem.S_OK;
        }

        /// <summary>The search folder; its items are found when it is enumerated. Without a condition every
        /// item under the scope matches.</summary>
        public uint GetShellItem(ref Guid riid, out IShellItem ppv)
        {
            var scope = _scope;
            var condition = _condition;
            ppv = ShellItem.SearchFolder(scope.SelectMany(Descendants).Where(i => condition == null || condition.Matches(i)));
            return ShellItem.S_OK;
        }

        /// <summary>Hidden folders (the recycle bin among them) are not searched.</summary>
        static IEnumerable<ShellItem> Descendants(ShellItem folder)
        {
            foreach (var child in folder.Children())
            {
                yield return child;
                if (child.IsFolder && !child.Hidden)
                    foreach (var d in Descendants(child)) yield return d;
            }
        }
    }
}
