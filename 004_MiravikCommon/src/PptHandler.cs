/*
 * Keeps one process-wide wrapper around a PowerPoint Application. Initialize creates it once with
 * double-checked locking and returns it unchanged afterwards, and Instance throws until Initialize
 * has run.
 */
using Microsoft.Office.Interop.PowerPoint;
using System;

namespace Miravik.Common
{
	/// <summary>
	/// 统一管理PowerPoint COM实例，确保全局单例
	/// </summary>
	public  class PptHandler
	{
		public Application pptApp;
		private static PptHandler instance;
		private static readonly object lockObj = new object();
		private PptHandler(Application application) 
		{ 
			pptApp = application;
		}
		/// <summary>
		/// Only the first call's application is stored, and later arguments are ignored.
		/// </summary>
		public static PptHandler Initialize(Application application)
		{
			if (instance == null)
			{
				lock (lockObj)
				{
					if (instance == null)
					{
						instance = new PptHandler(application);
					}
				}
			}
			return instance;
		}
		public static PptHandler Instance
		{
			get
			{
				if (instance == null)
				{
					throw new InvalidOperationException("WordHandler 未初始化，请先调用 Initialize() 进行初始化！");
				}
				return instance;
			}
		}
	}
}
