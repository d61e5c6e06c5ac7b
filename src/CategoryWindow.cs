/*
 * A form that, in preview mode, is shown without taking activation from the current window.
 */
using System.Windows.Forms;

namespace FolderLaunch {
    internal class CategoryWindow : Form {
        private readonly bool quiet;
        public CategoryWindow(bool preview) { quiet = preview; }
        protected override bool ShowWithoutActivation { get { return quiet; } }
    }
}
