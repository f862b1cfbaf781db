using System.Collections;

namespace AnimConcatDriver
{
    /// <summary>
    /// One cut folder: its cut file together with the animation files found in it.
    /// </summary>
    class AnimConcatEntry
    {
        /// <summary>
        /// Path of the folder's cut file, data_stream.cutxml.
        /// </summary>
        private string strCutFile = string.Empty;
        public string CutFile
        {
            get { return this.strCutFile; }
            set { this.strCutFile = value; }
        }

        /// <summary>
        /// An ArrayList of animation filenames in the order they should be concatenated together.
        /// </summary>
        private ArrayList lstAnimFiles = new ArrayList();
        /// <summary>
        /// The setter swaps the whole list, so lists taken earlier no longer see later additions.
        /// </summary>
        public ArrayList AnimFiles
        {
            get { return this.lstAnimFiles; }
            set { this.lstAnimFiles = value; }
        }

        /// <summary>
        /// Helper method to add an animation to the list of anims being concatenated.
        /// </summary>
        /// <param name="strAnimPath">Full path to the animation to add to the concat list</param>
        public void AddAnim(string strAnimPath)
        {
            // Duplicates are kept, and order of calls sets the join order.
            this.lstAnimFiles.Add(strAnimPath);
        }
    }
}
