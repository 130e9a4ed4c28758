// Ojo3Zip.cs and Ojo3Rar.cs import these namespaces but use nothing from them.
namespace ojo3Utility.Common.Win32.Kernel32 { }
