/*
 * Pairs X, the mean value of a list of measurement records, with H and the coefficients A and B.
 * Call updateX after changing DataRecords, because X is not recomputed on its own.
 */
using System;
using System.Collections.Generic;
using Koercitimeter.Common;

namespace Koercitimeter.Model
{
	public class CCalibrationRecord
	{
		public Int32 Index { get; set; }

		public Double X { get; set; } // среднее значение Value из коллекции _dataRecords.

		public Double H { get; set; }

		public Double A { get; set; } = 0.0;

		public Double B { get; set; } = 0.0;

		public List<CDataRecord> DataRecords { get { return _dataRecords; } }

		public void updateX()
		{
			if (_dataRecords.Count == 0)
			{
				X = 0.0;
				return;
			}

			Int32 count = _dataRecords.Count;
			X = 0.0;
			// Each value is divided by count before it is added; for example, values 2 and 4 give
			// 1 + 2 = 3.
			foreach (var dr in _dataRecords)
				X += dr.Value / count;
		}

		private List<CDataRecord> _dataRecords = new List<CDataRecord>();
	}
}
