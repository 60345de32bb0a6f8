using System;

namespace Lanrora.Model
{
    /// <summary>
    /// A published app or desktop of a store. The library's caller hands it in.
    /// </summary>
    public interface IResource
    {
        IProvider Provider { get; }
        Uri IcaLaunchUrl { get; }
    }
}
