using System;

namespace Brarovo.MetadataLoader.SandBox {
	/// <summary>
	/// This data type is agnostic about marshaling and must not contain anything but basic primitives and other marshalable types.
	/// </summary>
	[Serializable]
	public class CollectedMetadata {
	}
}
