EngineerOperationsClass.Wait(200)
EngineerOperationsClass.SetScriptStatusStr("child done")
