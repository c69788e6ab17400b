// Licensing/ActivationForm.cs imports the namespace AtasBridge.Licensing; the licensing types it uses live in
// Licensing, so the namespace is declared here and holds nothing.
namespace AtasBridge.Licensing
{
}
