/*
 * Holds a fixed palette and shared fonts and applies them to WinForms controls. Apply sets the
 * root's font and colors, then walks every descendant, styling group boxes, tab controls, tab
 * pages, text inputs and grids by type and leaving other controls to inherit from their parent.
 * The walk never touches buttons, so StylePrimary or StyleSecondary must be called on each button
 * directly.
 */
using System.Drawing;
using System.Windows.Forms;

namespace CashMigrator.WinForms;

/// <summary>Colores y estilos institucionales (paleta fija; solo app Windows).</summary>
internal static class UiTheme
{
    /// <summary>Azul marino bancario.</summary>
    public static readonly Color Navy = Color.FromArgb(22, 34, 45);
    public static readonly Color NavyDark = Color.FromArgb(12, 20, 28);
    /// <summary>Rojo institucional.</summary>
    public static readonly Color Red = Color.FromArgb(216, 0, 40);
    public static readonly Color RedHover = Color.FromArgb(190, 0, 32);
    public static readonly Color Page = Color.FromArgb(244, 244, 244);
    public static readonly Color Card = Color.White;
    public static readonly Color CardAlt = Color.FromArgb(228, 235, 240);
    public static readonly Color CardManual = Color.FromArgb(255, 243, 224);
    public static readonly Color Text = Color.FromArgb(51, 62, 71);
    public static readonly Color Muted = Color.FromArgb(138, 144, 149);
    public static readonly Color Line = Color.FromArgb(196, 199, 202);
    public static readonly Font TitleFont = new("Segoe UI", 16F, FontStyle.Bold);
    public static readonly Font SubtitleFont = new("Segoe UI", 9F);
    public static readonly Font UiFont = new("Segoe UI", 9F);
    public static readonly Font SectionFont = new("Segoe UI", 9F, FontStyle.Bold);

    public static void Apply(Control root)
    {
        root.Font = UiFont;
        root.BackColor = Page;
        root.ForeColor = Text;
        // The root is set before the walk so any child that gets no explicit value inherits these
        // through WinForms ambient font and color properties.
        ApplyRecursive(root);
    }

    public static void StylePrimary(Button button)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 0;
        button.BackColor = Red;
        button.ForeColor = Color.White;
        button.Cursor = Cursors.Hand;
        button.Padding = new Padding(10, 2, 10, 2);
        button.MinimumSize = new Size(96, 30);
        // The hover handlers overwrite BackColor, so any color set on the button elsewhere is
        // replaced by Red once the pointer has entered and left.
        button.MouseEnter += (_, _) => button.BackColor = RedHover;
        button.MouseLeave += (_, _) => button.BackColor = Red;
    }

    /// <summary>
    /// Unlike StylePrimary, no hover handlers are attached, so the button stays white with a navy
    /// border.
    /// </summary>
    public static void StyleSecondary(Button button)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 1;
        button.FlatAppearance.BorderColor = Navy;
        button.BackColor = Color.White;
        button.ForeColor = Navy;
        button.Cursor = Cursors.Hand;
        button.Padding = new Padding(10, 2, 10, 2);
        button.MinimumSize = new Size(96, 30);
    }

    public static void StyleGrid(DataGridView grid)
    {
        // Without turning header visual styles off, the system theme draws the headers and the
        // navy header colors below are ignored.
        grid.EnableHeadersVisualStyles = false;
        grid.BackgroundColor = Color.White;
        grid.BorderStyle = BorderStyle.None;
        grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
        grid.RowHeadersVisible = false;
        grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        grid.MultiSelect = false;
        grid.AllowUserToResizeRows = false;
        grid.ColumnHeadersDefaultCellStyle.BackColor = Navy;
        grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
        grid.ColumnHeadersDefaultCellStyle.Font = SectionFont;
        grid.ColumnHeadersHeight = 28;
        grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(220, 232, 236);
        grid.DefaultCellStyle.SelectionForeColor = Navy;
        grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(248, 248, 248);
        grid.GridColor = Line;
    }

    private static void ApplyRecursive(Control control)
    {
        // Branches are exclusive by type, and a control matching none keeps its own values but
        // still has its children visited.
        if (control is GroupBox gb)
        {
            gb.ForeColor = Navy;
            gb.Font = SectionFont;
            gb.BackColor = Card;
        }
        else if (control is TabControl tab)
        {
            tab.Font = UiFont;
        }
        else if (control is TabPage page)
        {
            page.BackColor = Page;
            // The page's visual-style background would otherwise override the Page color set on
            // the line above.
            page.UseVisualStyleBackColor = false;
        }
        else if (control is TextBox or ComboBox or NumericUpDown or RichTextBox)
        {
            // Inputs are given white explicitly; left alone they would inherit the gray Page or
            // the group box's Card color from their parent.
            control.BackColor = Color.White;
            control.ForeColor = Text;
        }
        else if (control is DataGridView grid)
        {
            StyleGrid(grid);
        }

        // Recursion covers group boxes too, so a Label inside a GroupBox, which no branch styles,
        // inherits the box's bold SectionFont and Navy color and appears as bold navy text.
        foreach (Control child in control.Controls)
            ApplyRecursive(child);
    }
}
