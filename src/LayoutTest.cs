/*
 * Opens the main form and checks the layout at the default size and then at a narrow 480 by 760
 * logical size scaled by the form's DPI. Each check finds six controls by accessible name or text
 * and requires each one to fit inside its parent and each label to show its full height. It also
 * requires the ID box to use a larger font and sit above the password box, and saves a screenshot.
 * The narrow pass also requires the content panel to scroll vertically, and a PASS summary is
 * written only when both passes succeed.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace FennoVo;

internal static class LayoutTest
{
	public static void Run()
	{
		using var form = new MainForm(false);
		form.Show();
		Application.DoEvents();
		var folder=Path.Combine(AppContext.BaseDirectory,"test-results");
		Directory.CreateDirectory(folder);
		var controls=Descendants(form).ToArray();
		var id=controls.OfType<TextBox>().Single(field=>field.AccessibleName=="Seu ID de acesso");
		var password=controls.OfType<TextBox>().Single(field=>field.AccessibleName=="Senha temporária");
		// A sample ID in display format makes the layout be measured with text of realistic width.
		id.Text="1 796 771 925";
		var watched=controls.Where(control=>
			control==id || control==password ||
			control is Button button && button.Text is "Conectar" or "Histórico" ||
			control is Label label && label.Text is "Compartilhar este computador" or "Senha temporária").ToArray();
		// Two text boxes, two buttons and two labels are expected, so a missing or duplicated text
		// or name changes this count.
		if(watched.Length!=6)throw new Exception("Controles esperados não encontrados.");
		Check("layout");
		var dpi = form.DeviceDpi;
		// Converts logical pixels to device pixels; at 144 DPI this gives 480*144/96 = 720 by
		// 760*144/96 = 1140.
		form.ClientSize = new Size(480 * dpi / 96, 760 * dpi / 96);
		Application.DoEvents();
		var content = form.Controls.OfType<Panel>().Single();
		if(!content.VerticalScroll.Visible)throw new Exception("A janela estreita precisa permitir rolagem.");
		Check("layout-estreito");
		File.WriteAllText(Path.Combine(folder,"layout.txt"),$"PASS {dpi} DPI: janela ampla e estreita, controles visíveis em suas áreas e rolagem na janela estreita.");
		form.Close();

		void Check(string name)
		{
			foreach(var control in watched)
			{
				// Bounds are in parent coordinates, so containment in the parent's ClientRectangle
				// means the control does not overflow its panel.
				if(!control.Parent!.ClientRectangle.Contains(control.Bounds))throw new Exception(control.Text+" ultrapassa a área do seu painel.");
				if(control is Label && control.PreferredSize.Height>control.Height)throw new Exception(control.Text+" foi cortado.");
			}
			// Compares the containers' Top values, which requires the ID and the password to sit
			// in separate parents that share coordinates.
			if(id.Font.Size<=password.Font.Size || id.Parent!.Top>=password.Parent!.Top)throw new Exception("ID e senha na ordem ou proporção incorretas.");
			using var bitmap=new Bitmap(form.Width,form.Height);
			form.DrawToBitmap(bitmap,new Rectangle(Point.Empty,bitmap.Size));
			bitmap.Save(Path.Combine(folder,name+".png"),ImageFormat.Png);
		}
	}
	private static System.Collections.Generic.IEnumerable<Control> Descendants(Control parent)
	{
		// Yields each child before its own descendants, so the order is a depth-first preorder.
		foreach(Control child in parent.Controls){yield return child;foreach(Control descendant in Descendants(child))yield return descendant;}
	}
}
