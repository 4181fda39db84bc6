/*
 * A list of Vector values that passes itself to a StructuringElement's GetHits or GetMisses call,
 * so that element works on this list.
 */
using System.Collections.Generic;
using System.Reflection;

namespace Altevan.ImageObjects
{
    [DefaultMember("Item")]
    public class Vectors : List<Vector>
    {
        public Vectors() : base()
        {
        }

        public void GetStructuringElementMisses(StructuringElement se)
        {
            se.GetMisses(this);
        }

        public void GetStructuringElementHits(StructuringElement se)
        {
            se.GetHits(this);
        }
    }
}
