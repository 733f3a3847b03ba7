# Starts Child.py beside it and a Python function in the background, and waits for both.
done = []

def note(name):
    EngineerOperationsClass.Wait(200)
    done.append(name)

EngineerOperationsClass.RunSubScript_async("Child.py")
EngineerOperationsClass.RunPythonFunctionAsync(note, None, "note", "function")
EngineerOperationsClass.WaitForSubscriptDone(5000)
EngineerOperationsClass.WaitForAsyncScriptDoneByTaskId("note", 5000)
EngineerOperationsClass.SetScriptStatusStr(",".join(done))
