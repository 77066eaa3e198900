/*
 * Sets one font name, as both the Latin and the East Asian font, on a PowerPoint shape's text, its
 * SmartArt node text and, recursively, the shapes inside a group. It returns how many text bodies
 * it changed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Miravik.License;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Miravik.PowerPoint.Controls;
using Miravik.Model;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Application = Microsoft.Office.Interop.PowerPoint.Application;


namespace Miravik.PowerPoint.Controls
{
	public partial class TextStyleLibrarySidebar : UserControl
	{

		/// <summary>
		/// A group shape adds its members' counts to its own, so the result covers the whole nested
		/// tree.
		/// </summary>
		private static int ForceApplyFontToShape(Microsoft.Office.Interop.PowerPoint.Shape shape, string fontName)
		{
			int num = 0;
			try
			{
				if (shape.HasTextFrame == MsoTriState.msoTrue && shape.TextFrame.HasText == MsoTriState.msoTrue)
				{
					TextRange textRange = shape.TextFrame.TextRange;
					textRange.Font.Name = fontName;
					textRange.Font.NameFarEast = fontName;
					// Characters are indexed from 1 up to Length. Only characters above U+007F,
					// such as CJK text, get the font set again one by one. A failure on one
					// character is ignored, so the loop moves on to the next.
					for (int i = 1; i <= textRange.Length; i++)
					{
						try
						{
							TextRange textRange2 = textRange.Characters(i, 1);
							string charText = textRange2.Text;
							if (charText.Length > 0 && charText[0] > '\u007f')
							{
								textRange2.Font.Name = fontName;
								textRange2.Font.NameFarEast = fontName;
							}
						}
						catch (Exception)
						{
						}
					}
					// This counts once per text frame, however many characters the loop changed.
					num++;
				}
				if (shape.HasSmartArt == MsoTriState.msoTrue)
				{
					Microsoft.Office.Core.SmartArt smartArt = shape.SmartArt;
					if (smartArt != null)
					{
						// The nodes are reached through dynamic binding, so property errors only
						// show up at run time, where the outer catch handles them.
						foreach (dynamic allNode in smartArt.AllNodes)
						{
							if (allNode.TextFrame2 != null && allNode.TextFrame2.HasText == MsoTriState.msoTrue)
							{
								dynamic text = allNode.TextFrame2.TextRange;
								text.Font.Name = fontName;
								text.Font.NameFarEast = fontName;
								for (int j = 1; j <= text.Length; j++)
								{
									try
									{
										dynamic characters = text.Characters(j, 1);
										dynamic text2 = characters.Text;
										if (text2.Length > 0 && (int)text2[0] > 127)
										{
											characters.Font.Name = fontName;
											characters.Font.NameFarEast = fontName;
										}
									}
									catch (Exception)
									{
									}
								}
								num++;
							}
						}
					}
				}
				if (shape.Type == MsoShapeType.msoGroup)
				{
					foreach (Microsoft.Office.Interop.PowerPoint.Shape groupItem in shape.GroupItems)
					{
						num += ForceApplyFontToShape(groupItem, fontName);
					}
				}
			}
			catch (Exception)
			{
			}
			// If an exception stops the work part way, the method still returns the count reached
			// so far.
			return num;
		}
	}
}
