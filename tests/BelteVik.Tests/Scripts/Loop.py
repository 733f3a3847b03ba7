# Runs until stopped, giving pause and stop a chance every 50 ms.
EngineerOperationsClass.SetScriptStatusStr("running")
while True:
    EngineerOperationsClass.HandlePauseOrStop()
    EngineerOperationsClass.WaitUntilStop(50)
