/*
 * Keeps one process-wide wrapper around a Word Application. Initialize creates it once under
 * double-checked locking and returns the same object afterwards, Instance throws until then, and
 * GetApplication returns the stored field.
 */
using System;
using Microsoft.Office.Interop.Word;



namespace Miravik.Common
{
	/// <summary>
	/// 统一管理Word COM实例，确保全局单例
	/// </summary>
	public class WordHandler
	{
		public Application wordApp;
		private static WordHandler instance;
		private static readonly object lockObj = new object();
		private WordHandler(Application application)
		{
			wordApp = application;
		}
		/// <summary>
		/// Only the first call's application is stored, and later arguments are ignored.
		/// </summary>
		public static WordHandler Initialize(Application application)
		{
			if (instance == null)
			{
				lock (lockObj)
				{
					if (instance == null)
					{
						instance = new WordHandler(application);
					}
				}
			}
			return instance;
		}
		public static WordHandler Instance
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

        public Application GetApplication()
        {
			return wordApp;
        }
    }
} 
