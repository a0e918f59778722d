SELECT "ProjectName", "ErrorsWarnings" FROM "SysCompilationHistory" WHERE NOT "Result"
