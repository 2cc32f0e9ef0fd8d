CREATE TABLE [dbo].[Clients] (
    [Id]    INT         NOT NULL PRIMARY KEY,
    [Fio]   NCHAR (250) NULL,
    [Strax] NCHAR (100) NULL,
    [Polis] NCHAR (100) NULL
);

CREATE TABLE [dbo].[Table] (
    [Id]    INT         NOT NULL PRIMARY KEY,
    [fio]   NCHAR (100) NULL,
    [strax] NCHAR (100) NULL,
    [polis] NCHAR (100) NULL
);
