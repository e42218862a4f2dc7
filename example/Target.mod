MODULE MainModule
    VAR num cycles:=0;

    PROC main()
        cycles := cycles + 1;
        Path_10;
    ENDPROC
ENDMODULE
