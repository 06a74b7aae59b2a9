CREATE TABLE t_KnifeTests (
    TestID INTEGER PRIMARY KEY AUTOINCREMENT,
    TestRef TEXT, TestDate TEXT, TestTime TEXT, PersonID TEXT, KnifeID TEXT, KnifeCond TEXT,
    Score INTEGER, DeviceModelUsed TEXT, ScoreType TEXT, TestMemo TEXT,
    TaskID TEXT, SpeciesID TEXT, DepartID TEXT, PlantID TEXT, Referredby TEXT,
    TroubleTask TEXT, GrindMethod TEXT, StoneMethod TEXT, SteelMethod TEXT,
    IgnorePeak TEXT, TipScore INTEGER, NonTipScore INTEGER, AcceptDecision TEXT,
    AcceptLimitHigh INTEGER, TestType TEXT, MaxForce INTEGER, AvgForce INTEGER, PreLoadForce INTEGER
);
CREATE TABLE t_KnifeTestData (testID INTEGER, Distance INTEGER, Force INTEGER, SortKey INTEGER);
