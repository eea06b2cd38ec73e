#pragma warning disable 1591
#nullable disable
#pragma warning disable 67 // Disable warnings on unused event
#pragma warning disable 169 // Disable warnings on unused fields

namespace SyvoTia.Windows.SyvoTia_Windows_XamlTypeInfo
{
    delegate void Setter(object instance, object value);
    
    delegate object Getter(object instance);
    
    delegate object Activator();
    
    delegate void AddToCollection(object instance, object item);
    
    delegate void AddToDictionary(object instance, object key, object item);
    
    delegate void StaticInitializer();
    
    delegate object CreateFromStringMethod(string args);
    
    delegate object BoxInstanceMethod(object instance);
}
