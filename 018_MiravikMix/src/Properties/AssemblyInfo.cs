using System.Runtime.CompilerServices;

// 测试项目检查内部的参数构造（如更新程序的启动参数）。
[assembly: InternalsVisibleTo("Miravik.Tests")]
