/*
 * Keeps one process-wide wrapper around an Excel Application object. Initialize creates it once
 * and later calls return that same wrapper, and Instance throws until Initialize has run.
 */
using System;
using Microsoft.Office.Interop.Excel;
namespace Miravik.Common
{
	public class ExcelHandler
	{
		public Microsoft.Office.Interop.Excel.Application xlApp;
		private static ExcelHandler instance;

		private static readonly object lockObj = new object();

		private ExcelHandler(Microsoft.Office.Interop.Excel.Application ExcelApp)
		{
			xlApp = ExcelApp;
		}
		/// <summary>
		/// Double-checked locking: only the first call's ExcelApp is stored, and later calls return
		/// the existing wrapper whatever they pass.
		/// </summary>
		public static ExcelHandler Initialize(Microsoft.Office.Interop.Excel.Application ExcelApp)
		{
			if (instance == null)
			{
				lock (lockObj)
				{
					if (instance == null)
					{
						instance = new ExcelHandler(ExcelApp);
					}
				}
			}
			return instance;
		}
		public static ExcelHandler Instance
		{
			get
			{
				if (instance == null)
				{
					throw new InvalidOperationException("ExcelHandler未初始化，请先调用Initialize()初始化！");
				}
				return instance;
			}
		}

		/// <summary>当前活动工作表；活动表不是工作表（如图表）时返回 null。</summary>
		public Microsoft.Office.Interop.Excel.Worksheet GetActiveWorksheet()
		{
			// Also returns null when xlApp itself is null, through the null-conditional access.
			return xlApp?.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;
		}
	}
}
