! Stand-in for the controller's system module: the data every task has and the parameter
! lists of the instructions a station describes. The bodies are empty; only the headers are read.
MODULE BASE(SYSMODULE, NOSTEPIN, VIEWONLY)
    PERS tooldata tool0:=[TRUE,[[0,0,0],[1,0,0,0]],[0.001,[0,0,0.001],[1,0,0,0],0,0,0]];
    PERS wobjdata wobj0:=[FALSE,TRUE,"",[[0,0,0],[1,0,0,0]],[[0,0,0],[1,0,0,0]]];
    PERS loaddata load0:=[0.001,[0,0,0.001],[1,0,0,0],0,0,0];

    PROC MoveL(\switch Conc, robtarget ToPoint, speeddata Speed, zonedata Zone, PERS tooldata Tool, \PERS wobjdata WObj)
    ENDPROC

    PROC MoveJ(\switch Conc, robtarget ToPoint, speeddata Speed, zonedata Zone, PERS tooldata Tool, \PERS wobjdata WObj)
    ENDPROC

    PROC MoveC(\switch Conc, robtarget CirPoint, robtarget ToPoint, speeddata Speed, zonedata Zone, PERS tooldata Tool, \PERS wobjdata WObj)
    ENDPROC

    PROC MoveAbsJ(\switch Conc, jointtarget ToJointPos, speeddata Speed, zonedata Zone, PERS tooldata Tool, \PERS wobjdata WObj)
    ENDPROC

    PROC SetDO(\switch SDelay | \switch Sync, VAR signaldo Signal, dionum Value)
    ENDPROC

    PROC WaitTime(\switch InPos, num Time)
    ENDPROC
ENDMODULE
