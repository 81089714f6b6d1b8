/*
 * A combo box that draws its items from the Contracts dictionary, showing each value and returning
 * the matching key as SelectedContract. Both rely on item indexes lining up with the dictionary's
 * enumeration order through ElementAt.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace TerProAdmModule.Controls
{
  [ToolboxBitmap(typeof(ComboBox))]
  internal class ContractSelector : ComboBox
  {
    public Dictionary<string, string> Contracts { get; set; }

    public string SelectedContract
    {
      get
      {
        if (SelectedIndex < 0)
          return null;

        return Contracts.ElementAt(SelectedIndex).Key;
      }
    }

    public ContractSelector() : base()
    {
      base.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
      base.DrawItem += ContractSelector_DrawItem;
    }

    private void ContractSelector_DrawItem(object sender, DrawItemEventArgs e)
    {
      // A negative index is drawn for an empty edit area, where there is nothing to paint.
      if (e.Index < 0)
        return;

      var value = Contracts.ElementAt(e.Index).Value;
      using (var brush = new SolidBrush(ForeColor))
        e.Graphics.DrawString(value, Font, brush, e.Bounds);
    }
  }
}
