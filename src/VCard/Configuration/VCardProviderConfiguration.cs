/*
 * ImportXml passes each direct child element's local name and text to the subclass's
 * ApplyXmlImport. CreateProvider resolves ProviderType by reflection, throwing if the type is not
 * found, and constructs it with the name, Caption and this configuration.
 */
using System;
using System.Xml.Linq;

namespace VCard.Configuration
{
  public abstract class VCardProviderConfiguration
  {
    protected VCardProviderConfiguration(string providerType, string caption)
    {
      ProviderType = providerType;
      Caption = caption;
    }

    public string ProviderType { get; }

    public string Caption { get; }

    protected abstract void ApplyXmlImport(string key, string value);

    public void ImportXml(XElement element)
    {
      foreach (var setting in element.Elements())
      {
        ApplyXmlImport(setting.Name.LocalName, setting.Value);
      }
    }

    public VCardProviderBase CreateProvider(string name)
      => (VCardProviderBase)Activator.CreateInstance(Type.GetType(ProviderType, true), name, Caption, this);
  }
}
