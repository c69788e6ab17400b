using System.Windows.Forms;

namespace App.Cards
{
    /// <summary>A page made of sections shown one at a time.</summary>
    internal interface ISectionSwitcher
    {
        int SectionCount();
        string GetSectionTitle(int i);
        Control GetSectionHost(int i);
        void ShowSection(int i);
        bool TryShowSection(int i);
    }
}
