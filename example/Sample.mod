MODULE MainModule
    CONST robtarget p10:=[[500,0,400],[0,0,1,0],[1,0,1,0],[9E9,9E9,9E9,9E9,9E9,9E9]];
    CONST robtarget p20:=[[600,100,400],[0,0,1,0],[0,0,1,0],[9E9,9E9,9E9,9E9,9E9,9E9]];
    PERS tooldata tool1:=[TRUE,[[0,0,100],[1,0,0,0]],[1,[0,0,50],[1,0,0,0],0,0,0]];
    PERS wobjdata wobj1:=[FALSE,TRUE,"",[[100,0,0],[1,0,0,0]],[[0,0,0],[1,0,0,0]]];
    CONST jointtarget home:=[[0,0,0,0,30,0],[9E9,9E9,9E9,9E9,9E9,9E9]];

    PROC Path_10()
        MoveAbsJ home,v1000,fine,tool0;
        MoveL p10,v100,z10,tool0;
        MoveJ p20,v200,fine,tool1\WObj:=wobj1;
        MoveL [[700,0,300],[0,0,1,0],[0,0,0,0],[9E9,9E9,9E9,9E9,9E9,9E9]],v100,z10,tool0;
        SetDO do1,1;
        Path_20;
    ENDPROC

    PROC Path_20()
        MoveJ p10,v500,z50,tool0;
    ENDPROC
ENDMODULE
