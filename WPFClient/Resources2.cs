/*
 * Gives typed access to two icons and a bitmap kept in the assembly's embedded resources.
 * GetResourceManager creates one ResourceManager for the named resource set on its first call and
 * reuses it after that. Each getter asks that manager for one object by name under resourceCulture
 * and casts the result.
 */
using Microsoft.Win32.SafeHandles;
using System.Diagnostics;
using System.CodeDom;
using System.Dynamic;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.Resources;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Drawing;

[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
internal sealed class Resources2 {
    
    
    private static global::System.Resources.ResourceManager resourceMan;
    
    private static global::System.Globalization.CultureInfo resourceCulture;
    
    [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
    internal Resources2() {
    }

    internal static global::System.Resources.ResourceManager GetResourceManager() {
        if ((Resources2.resourceMan == null)) {
            global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager(StringLookup.GetString(-1527871126), typeof(Resources2).Assembly);
            Resources2.resourceMan = temp;
        }
        return Resources2.resourceMan;
    }

    /// <summary>
    /// resourceCulture starts null, and then ResourceManager resolves resources for the current UI
    /// culture. SetResourceCulture changes the culture for all later getter calls.
    /// </summary>
    internal static global::System.Globalization.CultureInfo GetResourceCulture() {
        return resourceCulture;
    }

    internal static void SetResourceCulture(global::System.Globalization.CultureInfo value) {
        resourceCulture = value;
    }

    internal static System.Drawing.Icon GetIcon() {
        object obj = GetResourceManager().GetObject(StringLookup.GetString(-1527871131), resourceCulture);
        // A missing resource makes GetObject return null, which casts to a null Icon; an object of
        // another type throws InvalidCastException.
        return ((System.Drawing.Icon)(obj));
    }

    internal static System.Drawing.Icon GetAlternateIcon() {
        object obj = GetResourceManager().GetObject(StringLookup.GetString(-1527871105), resourceCulture);
        return ((System.Drawing.Icon)(obj));
    }

    internal static System.Drawing.Bitmap GetBitmap() {
        object obj = GetResourceManager().GetObject(StringLookup.GetString(-1527871351), resourceCulture);
        return ((System.Drawing.Bitmap)(obj));
    }
}
