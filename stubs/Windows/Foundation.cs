// Stand-in for Windows.Foundation of the Windows Runtime: the members that the helper and the
// library call.
using System;
using System.Collections.Generic;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Foundation.Collections
{
    /// <summary>A message of the app-service protocol: names mapped to boxed values.</summary>
    public sealed class ValueSet : Dictionary<string, object>
    {
    }
}

namespace Windows.Foundation.Metadata
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface)]
    public sealed class WebHostHiddenAttribute : Attribute
    {
    }
}
