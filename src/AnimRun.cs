using System.Collections;

namespace AnimConcatDriver
{
    /// <summary>
    /// One output anim together with the ordered operations that are joined to make it.
    /// </summary>
    class AnimRun
    {
        /// <summary>
        /// File name of the anim being built.
        /// </summary>
        private string strAnimName = string.Empty;
        public string AnimName
        {
            get { return this.strAnimName; }
            set { this.strAnimName = value; }
        }

        /// <summary>
        /// An ArrayList of operations, one per cut folder in folder order: the anim's path when the
        /// folder holds it, or else that folder's duration as padding.
        /// </summary>
        private ArrayList lstOperations = new ArrayList();
        public ArrayList Operations
        {
            get { return this.lstOperations; }
        }
    }
}
