/*
 * Defines a loader that builds collected metadata from a context string.
 */
namespace Brarovo.MetadataLoader.SandBox {

	public interface ITypeInfoLoader {

		CollectedMetadata LoadInfo(string context);
	}
}
