-- One received trade (MT_CMD_A046, as JSON) per row, identified by scale and flow number.
CREATE TABLE IF NOT EXISTS Trade (
    ScaleID     INTEGER NOT NULL,
    DeviceID    TEXT,
    FlowNo      TEXT    NOT NULL,
    TicketNo    INTEGER NOT NULL,
    ReceiveTime TEXT    NOT NULL,
    Data        TEXT    NOT NULL,
    PRIMARY KEY (ScaleID, FlowNo)
);
