-- The table and the stored procedure that SMS.SaveToDB calls.
CREATE TABLE Pending (
    PendingId int IDENTITY(1,1) PRIMARY KEY,
    CountSend int NOT NULL,
    MSGText nvarchar(max) NOT NULL,
    MobileNo nvarchar(50) NOT NULL,
    SaveDate datetime NOT NULL,
    IntSaveDate bigint NOT NULL,
    TransactionId nvarchar(100) NULL,
    TransactionDate nvarchar(100) NULL,
    MsgPriority int NOT NULL
);
GO
CREATE PROCEDURE InsertPending
    @CountSend int, @MSGText nvarchar(max), @MobileNo nvarchar(50), @SaveDate datetime, @IntSaveDate bigint,
    @TransactionId nvarchar(100), @TransactionDate nvarchar(100), @MsgPriority int
AS
BEGIN
    SET NOCOUNT ON;
    INSERT INTO Pending (CountSend, MSGText, MobileNo, SaveDate, IntSaveDate, TransactionId, TransactionDate, MsgPriority)
    VALUES (@CountSend, @MSGText, @MobileNo, @SaveDate, @IntSaveDate, @TransactionId, @TransactionDate, @MsgPriority);
    SELECT CAST(SCOPE_IDENTITY() AS int);
END
GO
