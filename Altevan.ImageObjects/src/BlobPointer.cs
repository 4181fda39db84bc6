using System;
using System.Collections.Generic;

namespace Altevan.ImageObjects
{
    /// <summary>
	/// An object containing a pointer to blob. When two blobs become connected the
	/// blob info is added to one and the other is marked as redirecting to the other.
    /// </summary>
	internal class BlobPointer
    {
        /// <summary>
        /// Constructor used when we make new blobs
        /// </summary>
        public BlobPointer(Blobs holes)
        {
			this.m_blob = new Blob(holes);
        }

		/// <summary>
		/// Constructor used when we make new blobs that are within another
		/// </summary>
		public BlobPointer(BlobPointer parent)
		{
			// A nested blob sits one level deeper than its parent and is registered as a hole in
			// the parent's current merged blob, not in the parent's original blob.
			m_parentPointer = parent;
			this.m_blob = new Blob();
			m_nesting = parent.m_nesting + 1;
			parent.BlobPtr.m_blob.Holes.Add(m_blob);
		}

        /// <summary>
        /// Return this or the redirected blob - which could be multiple redirects
        /// </summary>
        public BlobPointer BlobPtr
        {
            get
            {
                if (this.m_blobRedirect != null)
                {
					// PATH COMPRESSION

                    // as far as possible rather than the next
                    if (this.m_blobRedirect.m_blobRedirect != null)
                    {
                        // Path compression: the redirect is moved to the last pointer in the
                        // chain, so later lookups take a single step.
                        do
                        {
                            this.m_blobRedirect = this.m_blobRedirect.m_blobRedirect;
                        }
                        while (this.m_blobRedirect.m_blobRedirect != null);
                    }

                    return this.m_blobRedirect;
                }

                return this;
            }
        }

		/// <summary>
		/// Set the path to be compressed
		/// </summary>
		/// <param name="newBlob">New blob</param>
		public void RedirectBlobTo(BlobPointer newBlob)
		{
            this.m_blobRedirect = newBlob;
		}

        /// <summary>
        /// Return this blob, or the blob this has been redirected to
        /// </summary>
        public Blob Blob
        {
            get
            {
                return this.BlobPtr.m_blob;
            }
        }

		/// <summary>
		/// Return the parent
		/// </summary>
		public BlobPointer ParentPtr
		{
			get
			{
				if (m_parentRedirect != null)
				{
					// PATH COMPRESSION

					// as far as possible rather than the next
					if (m_parentRedirect.m_blobRedirect != null)
					{
						do
						{
                            // The parent may itself have been merged away: follow its merge
                            // redirects, as BlobPtr does, not its own parent's.
                            m_parentRedirect = m_parentRedirect.m_blobRedirect;
						}
						while (m_parentRedirect.m_blobRedirect != null);
					}

					return m_parentRedirect;
				}
				else
				{
					return m_parentPointer;
				}
			}
		}

		/// <summary>
		/// Set the parent path to be compressed
		/// </summary>
		/// <param name="newParent">New parent</param>
		public void RedirectParentTo(BlobPointer newParent)
		{
			m_parentRedirect = newParent;
		}

		public bool IsNotBackground
		{
			get
			{
				// Only a pointer made without a parent, such as the one from the holes
				// constructor, counts as background.
				return m_parentPointer != null || m_parentRedirect != null;
			}
		}

		public Blob ParentBlob
		{
			get
			{
				BlobPointer parent = this.ParentPtr;
				if (parent == null) return null;
				return parent.BlobPtr.m_blob;
			}
		}

		public static BlobPointer Merge(BlobPointer x, BlobPointer y)
		{
			// From the two blob pointers, work out which blobs we are merging using the path

			BlobPointer larger;
			BlobPointer smaller;
			BlobPointer a = x.BlobPtr;
			BlobPointer b = y.BlobPtr;

			// The outer blob (lower nesting) survives; on equal nesting the lower original id
			// survives, so the choice of survivor does not depend on argument order.
			if ((a.m_nesting > b.m_nesting)
				|| (a.m_nesting == b.m_nesting && (a.m_OriginalBlobId > b.m_OriginalBlobId)))
			{
				smaller = a;
				larger = b;
			}
			else
			{
				larger = a;
				smaller = b;
			}

			// Remove this blob from its parents hole list
			smaller.ParentPtr.BlobPtr.m_blob.m_holes.RemoveAt(smaller.ParentPtr.BlobPtr.m_blob.m_holes.LastIndexOf(smaller.BlobPtr.m_blob));

			// Must add the lines this way or lines (chord nodes) can be shared between two
			// patches, which causes a crash when the patch no longer exists but the line still exists.
			if (larger.m_blob.m_patch.YCount > smaller.m_blob.m_patch.YCount)
			{
				// The patch with more rows absorbs the other one. When the smaller blob's patch
				// wins, the larger blob takes over that patch so that only one patch survives.
				larger.m_blob.m_patch.Merge(smaller.m_blob.m_patch);
			}
			else
			{
				smaller.m_blob.m_patch.Merge(larger.m_blob.m_patch);
				larger.m_blob.m_patch = smaller.m_blob.m_patch;
			}

			// Add holes
			larger.m_blob.m_holes.AddRange(smaller.m_blob.m_holes);

			// Store the redirect to the larger blob
			smaller.m_blobRedirect = larger;

			// Redirect the parent too
			smaller.m_parentRedirect = larger.ParentPtr;

			return larger;
        }

		public void AddChord(int y, int xStart, int xEnd)
		{
			if (m_parentPointer == null && m_parentRedirect == null)
			{
				// do nothing as we are background blob
			}
			else
			{
				// Background pixels are not added to any blob.
				BlobPtr.m_blob.AddChord(y, xStart, xEnd);
			}
		}

		public int Nesting
		{
			get
			{
				return m_nesting;
			}
		}

		// pointer to this or a bigger blob
		private Blob m_blob;
		private BlobPointer m_blobRedirect;

		// pointer to the parent
		private BlobPointer m_parentPointer;
		private BlobPointer m_parentRedirect;

		// nesting
		private int m_nesting;

		// Id before it was redirected
		private int m_OriginalBlobId;
    }
}
