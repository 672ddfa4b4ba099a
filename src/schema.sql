create table if not exists orders ( id integer primary key autoincrement , order_id , src , subject , status integer , message , finish_time );
create table if not exists store ( id integer primary key , name , keywords , api , autoPutOn , sendEmail , headerTpl , goodsTpl );
create table if not exists items ( id integer primary key , store_id integer , number , pwd , order_id default '' );
create table if not exists sms_queue ( id integer primary key , msg );
create table if not exists send_email_order ( id integer primary key , subject , htmlContent , [to] );
create table if not exists config ( name primary key , value );
insert or ignore into config ( name , value ) values ( 'smsEnable' , '0' ) , ( 'smsOrderList' , '1' ) , ( 'smsStore' , '1' ) , ( 'smsSuccessSend' , '1' ) , ( 'smsFailedSend' , '1' ) , ( 'smsStoreNumLimit' , '5' ) , ( 'enableCardUrl' , '1' ) , ( 'fetionAccount' , '' ) , ( 'fetionPwd' , '' ) , ( 'src' , 'taobao' );
