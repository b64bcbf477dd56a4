using System;

namespace DiagrammingAPI
{
    /// <summary>
    /// Shows the editor's progress indication for the lifetime of a using scope. Only the scope
    /// that showed it hides it again, so nested scopes show progress once.
    /// </summary>
    internal sealed class ProgressManager : IDisposable
    {
        private Editor _editor;
        private readonly bool _shown;

        public ProgressManager(Editor editor)
        {
            _editor = editor;
            _shown = editor.ProgressShow(true);
        }

        public void Dispose()
        {
            if (_shown && _editor != null)
            {
                _editor.ProgressShow(false);
            }
            _editor = null;
        }
    }
}
