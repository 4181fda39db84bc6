/*
 * Keeps a data node's frames as a list, with the first frame as the reference frame and a valid
 * flag that loading sets and Invalidate clears. SetData fills it from existing Frame objects and
 * LoadFiles builds frames from image files. Both clear the list first, pick the reference frame,
 * ask the parent node to refresh its image display and mark the list valid. Naming and saving then
 * act on every frame.
 */
using System.Windows.Forms;
using System.Collections.Generic;

namespace Dawn
{
    public class FrameList:List<Frame>
    {
        private Frame m_referenceFrame;
        public DataNode parentNode;

        public Frame referenceFrame
        {
            get { return m_referenceFrame; }
            set { m_referenceFrame = value; }
        }
        public bool valid { get; set; }
        public FrameList(DataNode parentNode)
        {
            referenceFrame = null;
            valid = false;
            this.parentNode = parentNode;
        }
        public void Invalidate()
        {
            valid = false;
        }
        public bool Empty()
        {
            // Also reports empty when the first entry is null, even if Count is nonzero.
            return (((Count == 0) || (this[0] == null)));
        }
        public int NonexcludedCount()
        {
            int count = 0;
            foreach (Frame f in this)
            {
                if (!f.excluded)
                {
                    count++;
                }
            }
            return count;
        }
        public void SetFrameNamesWithPrefix(string prefix)
        {
            // A lone frame gets the bare prefix; otherwise numbering starts at 1, so prefix "Dark"
            // over three frames gives Dark1, Dark2, Dark3.
            if (Count == 1)
            {
                this[0].SetName(prefix); //No number
                return;
            }
            int i = 1;
            foreach (Frame f in this)
            {
                f.SetName(string.Format("{0}{1}", prefix, i++));
            }
        }
        public void SetData(List<Frame> frameList)
        {
            this.Clear();
            foreach (Frame f in frameList)
            {
                this.Add(f);
                // Points each frame back at this list, replacing whatever list it referred to
                // before.
                f.frameList = this;
            }
            if (Count > 0) referenceFrame = this[0];
            parentNode.UpdateImageDisplay();
            valid = true;
        }
        public bool LoadFiles(string[] selectedFileNames, ref List<string> loadedFileNames)
        {
            referenceFrame = null;
            this.Clear();
            loadedFileNames = new List<string>();
            foreach (string s in selectedFileNames)
            {
                try
                {
                    Add(new Frame(this, s));
                    loadedFileNames.Add(s);
                    // Pumps pending window messages between files so the UI keeps responding
                    // during a long load.
                    Application.DoEvents();
                }
                catch
                {
                    // One failing file aborts the load and empties the loaded-name list. Frames
                    // added before it stay in this list, and the display refresh and valid flag
                    // are skipped.
                    loadedFileNames.Clear();
                    return false;
                }
            }
            if (Count > 0)
                referenceFrame = this[0];
            parentNode.UpdateImageDisplay();
            valid = true;
            return true;        
        }
        public bool SaveFiles()
        {
            // With several frames, each is written into the chosen folder as its name plus ".fit".
            // Cancelling still returns true, and an empty list shows no dialog.
            if (Count > 1)
            {
                FolderBrowserDialog chooseDir = new FolderBrowserDialog();
                chooseDir.Description = "Choose folder in which to write FITS files";
                if (chooseDir.ShowDialog() != DialogResult.OK)
                {
                    return true;
                }
                foreach(Frame f in this)
                {
                    f.Save(chooseDir.SelectedPath + "\\" + f.name + ".fit");
                }

            }
            else if (Count == 1)
            {
                SaveFileDialog saveAsDialog = new SaveFileDialog();
                saveAsDialog.Filter = "FITS files (*.fit)|*.fit";
                saveAsDialog.Title = "Save as FITS file";
                if (saveAsDialog.ShowDialog() != DialogResult.OK)
                {
                    return true;
                }
                this[0].Save(saveAsDialog.FileName);
            }
            return true;
                  
        }
    }
}
