// Stand-in for the maker's Library assembly (a renderer): a bar chart drawn on a bitmap.
using System;
using System.Collections;
using System.Drawing;

namespace Library {

	public class Graph {

		public string Title = string.Empty;
		public string Description = string.Empty;
		private ArrayList Labels = new ArrayList();
		private ArrayList Values = new ArrayList();

		public void Add(string label, double value) {
			Labels.Add(label);
			Values.Add(value);
		}

		public Bitmap Draw(int xsize, int ysize) {
			Bitmap result = new Bitmap(xsize,ysize);
			double max = 0;
			foreach (double v in Values) {
				max = Math.Max(max,v);
			}
			float width = (float)xsize/Math.Max(1,Values.Count);
			float bottom = ysize-20;
			using (Graphics g = Graphics.FromImage(result)) {
				using (Font f = new Font(FontFamily.GenericSansSerif,9)) {
					g.Clear(Color.White);
					g.DrawString(Title,f,Brushes.Black,4,4);
					for (int j = 0; j < Values.Count; j++) {
						float h = (max > 0) ? (float)((double)Values[j]/max*(bottom-24)) : 0;
						g.FillRectangle(Brushes.SteelBlue,j*width+width/8,bottom-h,width*3/4,h);
						g.DrawString((string)Labels[j],f,Brushes.Black,j*width+width/8,bottom+2);
					}
				}
			}
			return result;
		}
	}
}
