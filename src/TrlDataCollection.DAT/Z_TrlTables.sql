-- The three tables that the import (TrlTxtFileTransferBiz) fills.
CREATE TABLE Z_TrlDataMain (
    acpTrlAbsenceNo nvarchar(20), acpTrlYear int, acpTrlKind nvarchar(1), acpTrlDepCode nvarchar(4),
    acpTrlDepName nvarchar(50), acpTrlEmpCode nvarchar(5), acpTrlEmpName nvarchar(20), acpTrlEmpID nvarchar(10),
    acpTrlRankLevelCode nvarchar(3), acpTrlRankLevelCode1 nvarchar(20), acpTrlRankCode nvarchar(4),
    acpTrlRankCodeName nvarchar(20), acpTrlBillCnt int, acpTrlMemo nvarchar(80), acpTrlDateCount float,
    acpTrlMoneyTot float, acpTrlSDate datetime, acpTrlEDate datetime, updatetime nvarchar(16));

CREATE TABLE Z_TrlDomesticDtl (
    acpTrlAbsenceNo nvarchar(20), acpTrlSeq int, acdTrlYear int, acdTrlMonth int, acdTrlDay int,
    acdTrlAddress nvarchar(30), acdTrlDesc nvarchar(40), acdTrlThsrc float, acdTrlTCar float, acdTrlTtrain float,
    acdTrlTBoats float, acdTrlFMisce float, acdTrlStay float, acdTrlSwithT float);

CREATE TABLE Z_TrlForeignDtl (
    acpTrlAbsenceNo nvarchar(20), acpTrlSeq int, acdTrlYear int, acdTrlMonth int, acdTrlDay int,
    acdTrlAddress nvarchar(30), acdTrlDesc nvarchar(40), acdTrlTAir float, acdTrlTBoats float, acdTrlTRail float,
    acdTrlLivingCost float, acdTrlFAgency float, acdTrlFInsurance float, acdTrlFAdmin float,
    acdTrlFEntertain float, acdTrlFMisce float);
