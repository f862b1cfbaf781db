using System.Collections;

namespace AnimConcatDriver
{
    /// <summary>
    /// A named clip together with the ordered clip files that are joined to make it.
    /// </summary>
    class ClipEntry
    {
        /// <summary>
        /// Name of the clip in code.
        /// </summary>
        private string strClipName = string.Empty;
        public string ClipName
        {
            get { return this.strClipName; }
            set { this.strClipName = value; }
        }

        /// <summary>
        /// An ArrayList of clip animation filenames in the order they should be concatenated together.
        /// </summary>
        private ArrayList lstClipFiles = new ArrayList();
        /// <summary>
        /// The setter swaps the whole list, so lists taken earlier no longer see later additions.
        /// </summary>
        public ArrayList ClipFiles
        {
            get { return this.lstClipFiles; }
            set { this.lstClipFiles = value; }
        }

        /// <summary>
        /// Helper method to add an animation to the list of clips being concatenated.
        /// </summary>
        /// <param name="strClipPath">Full path to the clip animation to add to the concat list</param>
        public void AddClip(string strClipPath)
        {
            // Duplicates are kept, and order of calls sets the join order.
            this.lstClipFiles.Add(strClipPath);
        }
    }
}
