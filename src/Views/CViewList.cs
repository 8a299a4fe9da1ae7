/*
 * Collects views so that one setModel call hands the same model to each view added so far; views
 * added later do not get it.
 */
using System.Collections.Generic;
using Koercitimeter.Model;

namespace Koercitimeter.Views
{
	public class CViewList
	{
		public void addView(CView view)
		{
			_views.Add(view);
		}

		public void setModel(CModel model)
		{
			foreach (CView view in _views)
				view.setModel(model);
		}

		private List<CView> _views = new List<CView>();
	}
}
