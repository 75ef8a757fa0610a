using TMPro;
using UnityEngine;

namespace AllInOneHost.Ui
{
    /// <summary>
    /// A separate window with its own tabs, opened from somewhere else in
    /// the panel.
    /// </summary>
    internal abstract class Page
    {
        internal abstract string Name { get; }
        /// <summary>
        /// By default the title is Name passed through Tr.T.
        /// </summary>
        internal virtual string Title { get { return Tr.T(Name); } }
        internal virtual string[] Subs { get { return null; } }
        internal abstract void Body(int sub);
    }
}
