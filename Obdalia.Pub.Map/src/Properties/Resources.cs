/*
 * Loads the embedded default XAML document as a string, reading the resource anew on every get.
 */
using System.IO;
using System.Reflection;

namespace Obdalia.Pub.Map.Properties
{
    /// <summary>
    /// The assembly's resources: DefaultXAMLDocument is the embedded DefaultXAMLDocument.xaml.
    /// </summary>
    internal class Resources
    {
        internal static string DefaultXAMLDocument
        {
            get
            {
                // If no resource has this exact name, GetManifestResourceStream returns null and
                // the StreamReader constructor throws ArgumentNullException.
                using (Stream s = typeof(Resources).Assembly.GetManifestResourceStream("Obdalia.Pub.Map.Properties.DefaultXAMLDocument.xaml"))
                using (StreamReader r = new StreamReader(s))
                {
                    return r.ReadToEnd();
                }
            }
        }
    }
}
