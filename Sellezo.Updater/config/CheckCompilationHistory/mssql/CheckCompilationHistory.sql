SELECT [ProjectName], [ErrorsWarnings] FROM [SysCompilationHistory] WHERE [Result] = 0
