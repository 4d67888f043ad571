-- Stand-in for the host service's configuration database (SQLite): only the tables and columns that
-- ICCPConfigLoader reads and writes. Protocol starts empty, so that the first run creates ICCP.
CREATE TABLE Node (
    ID NCHAR(36) NOT NULL PRIMARY KEY,
    Name VARCHAR(200) NOT NULL
);

CREATE TABLE Historian (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    Acronym VARCHAR(200) NOT NULL
);

CREATE TABLE Protocol (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    Acronym VARCHAR(200) NOT NULL,
    Name VARCHAR(200) NOT NULL,
    Type VARCHAR(200) NOT NULL,
    Category VARCHAR(200) NOT NULL,
    AssemblyName TEXT NOT NULL,
    TypeName TEXT NOT NULL,
    LoadOrder INTEGER NOT NULL
);

CREATE TABLE SignalType (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    Acronym VARCHAR(4) NOT NULL
);

CREATE TABLE Device (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    NodeID NCHAR(36) NOT NULL REFERENCES Node (ID),
    Acronym VARCHAR(200) NOT NULL UNIQUE,
    Name VARCHAR(200),
    HistorianID INTEGER REFERENCES Historian (ID),
    ProtocolID INTEGER REFERENCES Protocol (ID),
    ConnectionString TEXT,
    AccessID INTEGER NOT NULL,
    IsConcentrator BOOLEAN NOT NULL,
    FramesPerSecond INTEGER,
    MeasurementReportingInterval INTEGER NOT NULL,
    Enabled BOOLEAN NOT NULL
);

CREATE TABLE Measurement (
    PointID INTEGER PRIMARY KEY AUTOINCREMENT,
    SignalID NCHAR(36) NOT NULL UNIQUE,
    HistorianID INTEGER REFERENCES Historian (ID),
    DeviceID INTEGER REFERENCES Device (ID),
    PointTag VARCHAR(200) NOT NULL,
    AlternateTag TEXT,
    SignalTypeID INTEGER NOT NULL REFERENCES SignalType (ID),
    SignalReference VARCHAR(200) NOT NULL,
    Multiplier DOUBLE NOT NULL,
    Description TEXT,
    Internal BOOLEAN NOT NULL,
    Subscribed BOOLEAN NOT NULL,
    Enabled BOOLEAN NOT NULL
);

INSERT INTO Node (ID, Name) VALUES ('8f5a3b62-1c4e-4d7a-9b21-6e0f2d4c8a17', 'Default');
INSERT INTO Historian (Acronym) VALUES ('PPA');
INSERT INTO SignalType (Acronym) VALUES ('ALOG');
INSERT INTO SignalType (Acronym) VALUES ('DIGI');
