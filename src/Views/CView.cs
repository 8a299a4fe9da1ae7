/*
 * Base class for views: it holds the shared model given through setModel and declares activate,
 * which binds a control, and update.
 */
using Koercitimeter.Model;

namespace Koercitimeter.Views
{
	public abstract class CView
	{
		protected CModel _model = null;

		public void setModel(CModel model)
		{
			_model = model;
		}

		public abstract void activate(object component);

		public abstract void update();
	}
}
