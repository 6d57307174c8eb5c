CREATE TABLE [ClientServices] (
    [id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [host] NVARCHAR(256) NOT NULL,
    [port] INT NOT NULL,
    [status] INT NOT NULL,
    [isWss] BIT NOT NULL,
    [createTime] DATETIME NOT NULL,
    [endHeartbeatTime] DATETIME NOT NULL
);
