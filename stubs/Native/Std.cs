// Stands in for the C++ standard library (std) types that the recovered native helpers point at; opaque, tags used by value.
namespace std
{
	public struct _Container_base { }
	public struct _Int_iterator_tag { }
	public struct _Nonscalar_ptr_iterator_tag { }
	public struct _Range_checked_iterator_tag { }
	public struct _Scalar_ptr_iterator_tag { }
	public struct _Undefined_move_tag { }
	public struct random_access_iterator_tag { }
	public struct aew { }
	public struct aex { }
	public struct aez { }
	public struct afa { }
	public struct afc { }
	public struct afe { }
	public struct aff { }
	public struct afg { }
	public struct afi { }
	public struct afj { }
	public struct rl
	{
		public struct iterator { }
		public struct const_iterator { }
	}
}
