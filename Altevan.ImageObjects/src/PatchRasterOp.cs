using System;

namespace Altevan.ImageObjects
{
    /// <summary>
    /// The ordering of pixels prescribed by the Patch class is 
    /// left to right, and then top to bottom
    /// </summary>
    internal class PatchLineSequencer
    {
        /// <summary>
        /// Starting at index 0 yields the patch's own runs, pair by pair; starting at ~0 (-1)
        /// yields the gaps between them, from the run before the first transition (0 to first-1)
        /// to the run after the last one.
        /// </summary>
        public PatchLineSequencer(Patch patch, int y, int sizeX, bool invert)
        {
            m_sizeX = sizeX;
            // invert chooses which runs are delivered: starting at 0 returns the pairs from index 0
            // onward, while -1 first emits the leading run from column 0 and then the gaps.
            m_index = invert ? ~0 : 0;
            m_transitions = patch.TransitionsAt(y);
        }

        public PatchLineSequencer()
        {
        }

        public void Initialize(Patch patch, int y, int sizeX, bool invert)
        {
            m_sizeX = sizeX;
            m_index = invert ? ~0 : 0;
            m_transitions = patch.TransitionsAt(y);
        }

        /// <summary>
        /// Returns false once the index passes the last transition. Runs are inclusive, so each
        /// xEnd is one less than the next transition.
        /// </summary>
        public bool NextChord(ref int xStart, ref int xEnd)
        {
            int maxIndex = m_transitions.Count - 1;
            int index = m_index;
            if (index > maxIndex)
                return false;
            // Only -1 lands here and gives [0, transitions[0]-1] (the whole line when it has no
            // transitions); the gaps then continue from index 1.
            if (index < 0)
            {
                xStart = 0;
                xEnd = (maxIndex < 0 ? m_sizeX : m_transitions[0]) - 1;
                m_index = 1;
            }
            else if (index == maxIndex)
            {
                xStart = m_transitions[m_index++];
                xEnd = m_sizeX - 1;
            }
            else
            {
                // Transitions come in start/end pairs, so the index advances by two per run.
                xStart = m_transitions[m_index++];
                xEnd = m_transitions[m_index++] - 1;
            }
            
            return true;
        }

        /// <summary>
        /// Encapsulates the transitions on a single line of a patch
        /// </summary>
        PatchLine m_transitions;
        /// <summary>
        /// Index of the next position to deliver
        /// </summary>
        int m_index;
        /// <summary>
        /// Size of the output image in the x dimension
        /// </summary>
        int m_sizeX;
    }

    /// <summary>
    /// Accesses positions in a Patch
    /// Including movement up/down and left/right
    /// </summary>
    internal class PatchChordIterator
    {
        /// <summary>
        /// Returns position at current X,Y as a System.Drawing.Point
        /// </summary>
        [System.Runtime.CompilerServices.IndexerName("Position")]
        public System.Drawing.Point this [bool start]
        {
            get
            {
                // The end point is inclusive: one less than the following transition.
                int x;
                if (start)
                    x = m_patchLine[this.m_xIndex];
                else
                    x = m_patchLine[this.m_xIndex+1]- 1 ;

                return new System.Drawing.Point(x, this.m_patch.YValues[this.m_yIndex]);
            }
        }
        public int XStart
        {
            get
            {
                return m_patchLine[m_xIndex];
            }
        }
        
        public int XEnd
        {
            get
            {
                return m_patchLine[m_xIndex+1]-1;
            }
        }
                
        /// <summary>
        /// Starts on the first line and first run. The patch needs at least one line, because line
        /// 0 is read straight away.
        /// </summary>
        public PatchChordIterator(Patch patch)
        {
            m_yIndex = 0;
            m_xIndex = 0;
            m_patch = patch;
            m_patchLine = m_patch.TransitionsAtIndex(0);
        }
        
        /// <summary>
        /// moves iterator delta index steps in the y dimension
        /// fails if new index is out of bounds within this.m_patch
        /// </summary>
        public bool MoveY(int delta)
        {
            int newYIndex = m_yIndex + delta;

            if (delta > 0)
            {// moving up
                if (newYIndex > m_patch.YCount -1)
                    return false;
            }
            else
            {// moving down
                if (newYIndex < 0)
                    return false;
            }
            m_yIndex = newYIndex;

            PatchLine transitions = m_patch.TransitionsAtIndex(newYIndex);
            m_patchLine = transitions;
            if (delta > 0)
                m_xIndex = 0;
            else
                m_xIndex = transitions.Count - 2;

            return true;
        }
                
        /// <summary>
        /// moves iterator delta index steps in the x dimension
        /// fails if new index is out of bounds within this.m_patch
        /// </summary>
        public bool MoveX(int delta)
        {
            // Runs take two transition slots each, so one run step changes the index by 2.
            int newXIndex = (delta*2) + m_xIndex;

            if (delta > 0)
            {// moving right
                // The index must stay below Count; the run's end slot xIndex+1 is not checked
                // here.
                if (newXIndex >= m_patchLine.Count)
                    return false;
            }
            else
            {// moving left
                if (newXIndex < 0)
                    return false;
            }
            
            m_xIndex = newXIndex;
            return true;
        }

        /// <summary>
        /// Finds the position immediately above or below this position that overlaps other position
        /// This will not work if other does not overlap 
        /// </summary>
        public bool FindOverlapping(PatchChordIterator other, bool down)
        {
            int delta = down ? 1 : -1;

            m_xIndex = other.m_xIndex;
            m_yIndex = other.m_yIndex;
            m_patchLine = other.m_patchLine;
            if (!MoveY(delta))
                return false;

            // If nothing overlaps, the scan stops at the line's edge and returns false.
            while (!OverlapsX(other))
            {
                int newXIndex = (delta * 2) + m_xIndex;
                
                if (delta > 0)
                {// moving right
                    if (newXIndex >= m_patchLine.Count)
                        return false;
                }
                else
                {// moving left
                    if (newXIndex < 0)
                        return false;
                }

                m_xIndex = newXIndex;
            }
            
            return true;
        }

        /// <summary>
        /// Finds the position next to other position on the same line
        /// </summary>
        public bool FindToSideOf(PatchChordIterator other, bool down)
        {
            int delta = down ? 1 : -1;

            m_xIndex = other.m_xIndex;
            m_yIndex = other.m_yIndex;
            m_patchLine = other.m_patchLine;

            return MoveX(delta);
        }

        public void CopyPosition(PatchChordIterator other)
        {
            m_xIndex = other.m_xIndex;
            m_yIndex = other.m_yIndex;
            m_patchLine = other.m_patchLine;
        }

        public bool OverlapsX(PatchChordIterator other)
        {
            // Compares inclusive end against other's start-1, so a run that ends one pixel before
            // the other starts still counts, giving 8-connected adjacency. Example: [2,4] and
            // [5,7] overlap.
            return ( (this.m_patchLine[this.m_xIndex + 1] - 1) >= (other.m_patchLine[other.m_xIndex] - 1)) &&
                   ( this.m_patchLine[this.m_xIndex] <= other.m_patchLine[other.m_xIndex + 1] );
        }

        public bool AtStart
        {
            get
            {
                return m_yIndex == 0 && m_xIndex == 0;
            }
        }
        public bool AtEnd
        {
            get
            {
                // Count-2 is the last run's start slot on the final line.
                return m_yIndex == m_patch.YLast && m_xIndex >= m_patchLine.Count - 2;
            }
        }
                
        private int m_yIndex;
        private int m_xIndex;
        private PatchLine m_patchLine;
        private Patch m_patch;
    }


    /// <summary>
    ///  NHood22Sequencer
    /// Generates a stream of 2x2 neighbourhoods describing how two patches overlap
    /// </summary>
    internal class NHood22Sequencer
	{
        Patch m_patch;
        int m_yIndex;
		PatchLine m_transitions0;
		int m_xIndex0;
        PatchLine m_transitions1;
		int m_xIndex1;
		bool m_blankLine;

		public NHood22Sequencer(Patch patch)
		{
			m_patch = patch;
			m_yIndex = 0;
			m_xIndex0 = 0;
			m_xIndex1 = 0;
            m_blankLine = false;
		}

		/// <summary>
		/// Advances one row and resets the neighbourhood. Line 1 is the previous row of the same
		/// patch, so each row is compared with the row above it. A gap in y gives one blank row
		/// where only the previous row is present.
		/// </summary>
		public unsafe bool NextLine(int* y, int* neighbourhood)
		{
			if( m_yIndex == 0 )
			{// first iteration: set up for patch0 but not for patch1
                if (0 == m_patch.YCount)
                    return false;
                *y = m_patch.YFirst;
                // An empty line stands in for the row above the first row.
                m_transitions1 = new PatchLine();// will be overwritten before we Next() will not use it interim
				m_transitions0 = m_patch.TransitionsAtIndex(m_yIndex);
				++m_yIndex;
			}
			else if( m_blankLine ) 
			{// is to start of a blank line; advance patch0 but not patch1
				int yIndex = m_yIndex;
				if (yIndex == m_patch.YCount)
					return false;
				m_blankLine = false;
				*y = m_patch.YValues[yIndex];
                m_transitions1 = new PatchLine();// will be overwritten before we Next() will not use it interim
				m_transitions0 = m_patch.TransitionsAtIndex(m_yIndex);
				++m_yIndex;
			}
			else
			{// advance y index for both patch0 and patch1
				int yIndex = m_yIndex;
				// A row with the next y only counts as adjacent when it is exactly one below the
				// current row.
				if (yIndex != m_patch.YCount 
					&& (*y+1 == m_patch.YValues[yIndex]) )
				{// patch1 has a line at that point too!
                    *y = *y+1;
                    m_transitions1 = m_transitions0;
                    m_transitions0 = m_patch.TransitionsAtIndex(m_yIndex);
					++m_yIndex;
				}
				else
				{// patch1 is blank that point: plan to supply a blank line next time
					m_blankLine = true;
					*y = *y+1;
                    m_transitions1 = m_transitions0;
					// The blank row has no transitions, so the previous row's runs are closed off
					// against empty space.
					m_transitions0 = new PatchLine();
				}
			}
		
			m_xIndex0 = 0;
			m_xIndex1 = 0;
			*neighbourhood = 0;
			return true;
		}

		/// <summary>
		/// Merges the two transition lists in x order. When both lists hold the same x, both
		/// advance together in one step.
		/// </summary>
		public unsafe bool Next(int* x, int* neighbourhood)
		{
			bool xCont0 = m_xIndex0 < m_transitions0.Count;
			int xIndex1 = m_xIndex1;
			bool xCont1 = xIndex1 < m_transitions1.Count;
			
			bool inc1 = false, inc0 = false;
			int thisX0=0, thisX1=0;

			if( xCont0 && xCont1 )
			{
				thisX0 = m_transitions0[m_xIndex0];
				thisX1 = m_transitions1[m_xIndex1];
				inc0 = thisX0 <= thisX1 ? true : false;
				inc1 = thisX1 <= thisX0 ? true : false;
			}
			else if( xCont0 )
			{
				thisX0 = m_transitions0[m_xIndex0];
				inc0 = true;
			}
			else if( xCont1 )
			{
				thisX1 = m_transitions1[xIndex1];
				inc1 = true;
			}
			else
				return false;
		
			int n=0;

			if( inc0 )
			{
				++m_xIndex0;
				*x = thisX0;
				n = 1;
			}
			if( inc1 )
			{
				++m_xIndex1;
				*x = thisX1;
				n |= 1 << 1;
			}
		
			// Low 2 bits hold the current inside/outside state of both lines, toggled by n. The
			// old state moves to bits 2-3. Example: state 01, both toggle (n=3), gives 10|0100 =
			// 6.
			int i = *neighbourhood & 0x03;
			*neighbourhood = (i ^ n) | (i << 2);

			return true;
		}
	}



    internal class PatchCombinationSequencer
    {
        protected Patch                 m_patch0;
				protected int										m_yIndex0;
        protected PatchLine             m_transitions0;
				protected int                   m_xIndex0;

        protected Patch                 m_patch1;
				protected int                   m_yIndex1;
        protected PatchLine             m_transitions1;
				protected int                   m_xIndex1;

        /// <summary>
        /// Shared empty line used when a patch has no row at the current y.
        /// </summary>
        protected static readonly PatchLine s_emptyTransitions = new PatchLine();

        public PatchCombinationSequencer(Patch patch0 , Patch patch1)
        {
            m_patch0          = patch0;
            // -1 means no row has been read yet. The first NextLine moves to index 0.
            m_yIndex0         = -1;
            m_xIndex0         = 0;
            
            m_patch1          = patch1;
            m_yIndex1         = -1;
            // Overwritten with 0 by NextLine before Next ever reads it.
            m_xIndex1         = 1;
        }

        public unsafe bool NextLine( int* y, int* neighbourhood )
        {
            bool bPatch0YContinue = (m_yIndex0 < m_patch0.YCount - 1);
            bool bPatch1YContinue = (m_yIndex1 < m_patch1.YCount - 1);

            if (!bPatch0YContinue && !bPatch1YContinue)
                return false;
            
            // Only the patch or patches whose next y is smallest advance. When both are at the
            // same y they advance together, and the other gets an empty line.
            if( bPatch0YContinue && bPatch1YContinue )
            {
                int y0 = m_patch0.YValues[m_yIndex0 + 1];
                int y1 = m_patch1.YValues[m_yIndex1 + 1];

                bPatch0YContinue = y0 <= y1;
                bPatch1YContinue = y1 <= y0;
            }

            if( bPatch0YContinue )
            {
                int yIndex = ++m_yIndex0;
                *y = m_patch0.YValues[yIndex];
                m_transitions0 = m_patch0.TransitionsAtIndex(m_yIndex0);
            }
            else
                m_transitions0 = s_emptyTransitions;

            if( bPatch1YContinue )
            {
                int yIndex = ++m_yIndex1;
                *y = m_patch1.YValues[yIndex];
                m_transitions1 = m_patch1.TransitionsAtIndex(m_yIndex1);
            }
            else
                m_transitions1 = s_emptyTransitions;

            m_xIndex0 = 0;
            m_xIndex1 = 0;
            *neighbourhood = 0;
            return true;
        }
						
        public unsafe bool Next( int *x, int *neighbourhood )
        {
            bool bXContinue0 = m_xIndex0 < m_transitions0.Count;
            int xIndex1      = m_xIndex1;
            bool bXContinue1 = xIndex1 < m_transitions1.Count;
            
            bool incX0, incX1;
            int thisX0=0, thisX1=0;


            if( bXContinue0 && bXContinue1 )
            {
                thisX0 = m_transitions0[m_xIndex0];
                thisX1 = m_transitions1[m_xIndex1];
                incX0 = thisX0 <= thisX1;
                incX1 = thisX1 <= thisX0;
            }
            else if( bXContinue0 )
            {
                thisX0 = m_transitions0[m_xIndex0];
                incX0 = true;
                incX1 = false;
            }
            else if( bXContinue1 )
            {
                thisX1 = m_transitions1[xIndex1];
                incX0 = false;
                incX1 = true;
            }
            else
                return false;

            int n = 0;

            if( incX0 )
            {
                ++m_xIndex0;
                *x = thisX0;
                n |= 1;
            }

            if( incX1 )
            {
                ++m_xIndex1;
                *x = thisX1;
                n |= 2;
            }
            int o = *neighbourhood & 0x03;
            *neighbourhood = o^n | o<<2;

            return true;
        }
    }
}
