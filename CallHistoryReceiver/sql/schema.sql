-- Tables written by the call-history receiver and the legacy converter, and the legacy tables the converter reads.
CREATE TABLE cl_calls (
  id serial PRIMARY KEY,
  start_time timestamp NOT NULL,
  end_time timestamp NOT NULL,
  is_answered boolean NOT NULL,
  ringing_dur interval,
  talking_dur interval,
  q_wait_dur interval
);
CREATE TABLE cl_party_info (
  id serial PRIMARY KEY,
  dn_type integer,
  dn varchar(255),
  caller_number varchar(255),
  display_name varchar(255),
  dn_class integer,
  firstlastname varchar(255),
  did_number varchar(255)
);
CREATE TABLE cl_participants (
  id serial PRIMARY KEY,
  call_id integer REFERENCES cl_calls(id),
  info_id integer REFERENCES cl_party_info(id),
  role integer,
  is_inbound boolean,
  end_status integer,
  forward_reason integer,
  failure_reason integer,
  start_time timestamp,
  answer_time timestamp,
  end_time timestamp,
  recording_url varchar(511),
  billing_code varchar(20),
  billing_ratename varchar(255),
  billing_rate numeric,
  billing_cost numeric,
  billing_duration interval,
  billing_group varchar(255)
);
CREATE TABLE cl_segments (
  id serial PRIMARY KEY,
  call_id integer REFERENCES cl_calls(id),
  seq_order integer,
  seq_group integer,
  src_part_id integer REFERENCES cl_participants(id),
  dst_part_id integer REFERENCES cl_participants(id),
  start_time timestamp,
  end_time timestamp,
  type integer,
  action_id integer,
  action_party_id integer REFERENCES cl_participants(id)
);
CREATE TABLE myphone_callhistory_v14 (
  idmpch14 serial PRIMARY KEY,
  call_id integer REFERENCES cl_calls(id),
  calltype integer,
  dnowner varchar(255),
  party_dn varchar(255),
  party_dntype integer,
  party_name varchar(255),
  party_callerid varchar(255),
  via_role integer,
  via_dn varchar(255),
  via_dntype integer,
  via_dnname varchar(255),
  via_callerid varchar(255),
  start_time timestamp,
  established_time timestamp,
  end_time timestamp,
  end_status integer,
  end_status_hint integer,
  divert_dn varchar(255),
  divert_dntype integer,
  divert_dnname varchar(255),
  divert_callerid varchar(255),
  dialed_number varchar(255)
);
CREATE TABLE recordings (
  id_recording serial PRIMARY KEY,
  cl_participants_id integer REFERENCES cl_participants(id),
  recording_url varchar(511),
  start_time timestamptz,
  end_time timestamptz,
  call_type integer,
  transcription text
);
CREATE TABLE recording_participant (
  id serial PRIMARY KEY,
  fkid_recordings integer REFERENCES recordings(id_recording),
  dn_type integer,
  dn varchar(255),
  caller_number varchar(255),
  display_name varchar(255),
  did_number varchar(255),
  is_from boolean
);
-- legacy source tables read by the converter
CREATE TABLE callhistory3 (
  idcallhistory3 integer PRIMARY KEY,
  starttime timestamp, endtime timestamp, answertime timestamp, duration interval,
  from_no varchar(255), callerid varchar(255), caller_display_name varchar(255), to_no varchar(255),
  dialednumber varchar(255), group_no varchar(255), line_no varchar(255), is_fromoutside boolean,
  recfile varchar(511), billratename varchar(255), billprefix varchar(255), rate numeric, totalcost numeric
);
CREATE TABLE calldetails (
  idcalldetail integer PRIMARY KEY,
  idcallhistory2 integer,
  detailnum integer, parentdetailnum integer,
  dest_dn varchar(255), dest_num varchar(255), otherparty varchar(255),
  specdsttype integer, starttime timestamp, answertime timestamp, dur interval, status integer,
  billprefix varchar(255), billratename varchar(255), billrate numeric, billcost numeric
);
