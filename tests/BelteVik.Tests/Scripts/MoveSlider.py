# Reads the MC600 X axis and its configured move speed, and moves the axis 1 mm in the positive direction.
import clr
clr.AddReference("BelteVik")
from System import Array
from BelteVik.Control.Interface import LogicAxisNew, MCMoveDirection, MCMoveType

x = Array[LogicAxisNew]([LogicAxisNew.LogicAxis1])
start = EngineerOperationsClass.GetDeviceObject("MC600").Get().GetPosition(x)[0]
speed = EngineerOperationsClass.GetConfigValueInt("MULTIOMICS.CFG", "MC600", "MoveSpeed")
mc600 = MC600.Get()
mc600.MoveTo(x, 1.0, MCMoveDirection.MCMoveDirection_Postive, mvType=MCMoveType.MCMoveType_Rel)
EngineerOperationsClass.WriteInfoLog("MC600 X moved from {0}", start)
EngineerOperationsClass.SetScriptStatusStr("X %.3f -> %.3f at %d" % (start, mc600.GetPosition(x)[0], speed))
