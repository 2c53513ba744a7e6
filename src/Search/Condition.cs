using System.Collections.Generic;

namespace Velnefen.Search
{
    public enum CondStatus
    {
        CondKeys,
        CondCategory,
        CondASin
    }

    /// <summary>
    /// What to search for. Unless Status is set, a Condition with a Category is a category search
    /// and one with an ASin a code search.
    /// </summary>
    public class Condition
    {
        private CondStatus? _status;

        public List<string> Keys { get; set; } = new List<string>();
        public string Category { get; set; } = string.Empty;
        public string ASin { get; set; } = string.Empty;
        public int Limit { get; set; }

        public CondStatus Status
        {
            get
            {
                if (_status.HasValue)
                    return _status.Value;
                if (!string.IsNullOrEmpty(Category))
                    return CondStatus.CondCategory;
                return string.IsNullOrEmpty(ASin) ? CondStatus.CondKeys : CondStatus.CondASin;
            }
            set { _status = value; }
        }
    }
}
