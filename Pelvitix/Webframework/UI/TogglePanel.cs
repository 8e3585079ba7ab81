/*
 * Builds collapsible panels and button markup out of nested tables. TogglePanel renders a title
 * table, an optional single button cell and a separate content panel, with IDs "VS" and "C" plus
 * KEY_DELIM, both derived from the same ident. The static helpers build buttons: a three-by-three
 * table with border cells around the text, a one-row hit button, and a group helper that appends
 * buttons into one row. getState maps the selected, default and invisible flags onto the
 * ButtonState CSS class names.
 */
using System;
using System.Collections;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Pelvitix.Webframework.UI
{
  /// <summary>
  /// Shared control ID strings; CancelDialog becomes the ID of the button cell in a TogglePanel
  /// title row.
  /// </summary>
  public static class ControlIdents
  {
    public static string BtnCancel = "btnCancel";
    public static string CancelDialog = "cancelDialog";
  }

  public class TogglePanel: ObdelinPanel
  {
    /// <summary>
    /// CSS class names for a button table's state, picked by getState.
    /// </summary>
    public class ButtonState
    {
      public static string Default = "obdelinBtn bold";
      public static string Enabled = "obdelinBtn";
      public static string Disabled = "obdelinBtn_d";
      public static string Invisible = "obdelinBtn_inv";
    }

    public TogglePanel(string ident, string title, bool open, bool scroll)
    {
      build(ident, title, open, scroll, null);
    }

    /// <summary>
    /// Wraps the single control in a list so build places it in the title row's button cell.
    /// </summary>
    public TogglePanel(string ident, string title, bool open, bool scroll, WebControl bObj)
    {
      ArrayList bList = new ArrayList();
      bList.Add(bObj);
      build(ident, title, open, scroll, bList);
    }

    public TogglePanel(string ident, string title, bool open, bool scroll, ArrayList bList)
    {
      build(ident, title, open, scroll, bList);
    }

    private void build(string ident, string title, bool open, bool scroll, ArrayList bList)
    {
      ID = "VS" + DefaultWebPage.KEY_DELIM + ident;
      // Open and closed panels differ only in CSS class; the content is built either way.
      if (!open)
      {
        CssClass = "togglePanel_closed";
      }
      else
      {
        CssClass = "togglePanel";
      }
      Table t = new Table();
      t.CellPadding = 0;
      t.CellSpacing = 0;
      t.CssClass = "panelTitle";
      Controls.Add(t);
      TableRow titleRow = new TableRow();
      t.Rows.Add(titleRow);
      TableCell tc = new TableCell(); // title
      tc.CssClass = "panelTitle_text";
      // An empty title becomes a non-breaking space so the cell is not empty.
      tc.Text = title.Length > 0 ? title : "&nbsp;";
      this.Title = tc;
      titleRow.Cells.Add(tc);
      // Only a list of exactly one control gets a button cell; null, empty or longer lists add
      // none.
      if (bList != null && bList.Count == 1)
      {
        tc = new TableCell(); // cancel button
        tc.ID = ControlIdents.CancelDialog;
        tc.CssClass = "panelButtons";
        tc.Controls.Add((WebControl) bList[0]);
        titleRow.Cells.Add(tc);
      }

      Panel contentPanel = new Panel();
      Controls.Add(contentPanel);
      // Unlike the base build, content goes into its own panel below the title table instead of
      // into the panel itself.
      refContent = contentPanel;
      contentPanel.ID = "C" + DefaultWebPage.KEY_DELIM + ident;
      if (scroll)
      {
        // Sets overflow-y to "Auto", the name of the ScrollBars value.
        contentPanel.Style[HtmlTextWriterStyle.OverflowY] = ScrollBars.Auto.ToString();
      }
    }
    #region static methods
    /// <summary>
    /// Takes DomainValue.Selected, and treats any defaultButton auxiliary entry as marking the
    /// default button.
    /// </summary>
    public static String getState(DomainValue dValue, bool asInvisible)
    {
      return getState(dValue.Selected, (dValue.Auxiliaries["defaultButton"] != null), asInvisible);
    }

    public static string getState(bool selected, bool isDefault, bool asInvisible)
    {
      // Selected gives "obdelinBtn bold" when default, else "obdelinBtn"; not selected gives
      // "obdelinBtn_inv" when asInvisible, else "obdelinBtn_d".
      string state = "";
      if (selected)
      {
        state = isDefault ? ButtonState.Default : ButtonState.Enabled;
      }
      else
      {
        state = asInvisible ? ButtonState.Invisible : ButtonState.Disabled;
      }
      return state;
    }

    public static Table getHitButton(string text, string imgSrc, string idTxt, string idImg, string cssSide, string cssTxt, string cssImg)
    {
      Table t = new Table();
      t.CellPadding = 0;
      t.CellSpacing = 0;
      t.CssClass = "lnk";
      t.Style["border-collapse"] = "separate";
      TableRow tr = new TableRow();
      t.Rows.Add(tr);
      TableCell tc = new TableCell();
      tc.CssClass = cssSide;
      tr.Cells.Add(tc);
      tc = new TableCell();
      tc.CssClass = cssTxt;
      tc.ID = idTxt;
      tc.Text = text;
      tr.Cells.Add(tc);
      // Without an image the row has three cells: side, text, side.
      if (imgSrc != null)
      {
        tc = new TableCell();
        tc.CssClass = cssImg;
        Image img = new Image();
        img.ID = idImg;
        img.ImageUrl = imgSrc;
        tc.Controls.Add(img);
        tr.Cells.Add(tc);
      }
      tc = new TableCell();
      tc.CssClass = cssSide;
      tr.Cells.Add(tc);
      return t;
    }

    public static WebControl addTextButton2Group(WebControl group, AlignType orientation, String text, String id, String state)
    {

      // group must be a Table or null; null starts a new table whose margin centers it or pushes
      // it right, while Left and Default leave the margin unset.
      Table grp = (Table)group;
      TableRow row = null;
      TableCell cell = new TableCell();
      if (grp == null)
      {
        grp = new Table();
        if (orientation == AlignType.Center) grp.Style[HtmlTextWriterStyle.Margin] = "0px auto"; else
        if (orientation == AlignType.Right) grp.Style[HtmlTextWriterStyle.Margin] = "0px 0px 0px auto";
      }
      // A table with exactly one row reuses that row, so successive buttons sit side by side; a
      // new group gets its first row here.
      if (grp.Rows.Count == 1)
      {
        row = grp.Rows[0];
      }
      else
      {
        row = new TableRow();
        grp.Rows.Add(row);
      }
      row.Cells.Add(cell);
      cell.Controls.Add(generateButton(id, text, null, state));
      return grp;
    }

    public static Table getTextButton(String text, String id, String state)
    {
      return generateButton(id, text, null, state);
    }

    /// <summary>
    /// Builds a 3x3 grid with corner cells b_sideT, horizontal edges b_sideH and vertical edges
    /// b_sideV around the text; an imgSrc adds a fourth cell to the middle row.
    /// </summary>
    public static Table generateButton(String id, String text, String imgSrc, String state)
    {
      Table t = new Table();
      TableRow tr = null;
      TableCell tc = null;
      t.CellPadding = 0;
      t.CellSpacing = 0;
      // The state string, such as a ButtonState value, becomes the table's CSS class.
      t.CssClass = state;
      t.Style["border-collapse"] = "separate";
      t.ID = id;
      t.Attributes["onactivate"] = "catchEvent()";
      tr = new TableRow();
      t.Rows.Add(tr);
      tc = new TableCell();
      tc.CssClass = "b_sideT";
      tr.Cells.Add(tc);
      tc = new TableCell();
      tc.CssClass = "b_sideH";
      tr.Cells.Add(tc);
      tc = new TableCell();
      tc.CssClass = "b_sideT";
      tr.Cells.Add(tc);
      tr = new TableRow();
      t.Rows.Add(tr);
      tc = new TableCell();
      tc.CssClass = "b_sideV";
      tr.Cells.Add(tc);
      tc = new TableCell();
      tc.CssClass = "b_text";
      tc.Text = text;
      tr.Cells.Add(tc);
      if (imgSrc != null)
      {
        tc = new TableCell();
        tc.CssClass = "b_img";
        Image image = new Image();
        image.ImageUrl = imgSrc;
        tc.Controls.Add(image);
        tr.Cells.Add(tc);
      }
      tc = new TableCell();
      tc.CssClass = "b_sideV";
      tr.Cells.Add(tc);
      tr = new TableRow();
      t.Rows.Add(tr);
      tc = new TableCell();
      tc.CssClass = "b_sideT";
      tr.Cells.Add(tc);
      tc = new TableCell();
      tc.CssClass = "b_sideH";
      tr.Cells.Add(tc);
      tc = new TableCell();
      tc.CssClass = "b_sideT";
      tr.Cells.Add(tc);
      return t;
    }
    #endregion
  }
}
