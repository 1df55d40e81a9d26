/*
 * Declares an empty service interface and an implementation taking an
 * IPortableConfigurationFileSystem.
 */
namespace MultiGitGui.Core.Bootstrap;

using System.IO.Abstractions;

public interface IPortableConfigurationService {
}

public sealed class PortableConfigurationService(IPortableConfigurationFileSystem fileSystem) : IPortableConfigurationService {
}
