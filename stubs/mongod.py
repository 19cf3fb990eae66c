#!/usr/bin/python3
# A stand-in for a MongoDB server, for running this library and its tests on machines that have
# none. It speaks MongoDB's wire protocol on 127.0.0.1 and hands every read and write to Debian's
# python3-mongomock, an in-memory MongoDB engine, with BSON from python3-pymongo. It answers only
# the commands this library, its example and its tests send, as a standalone server.
#
#   /usr/bin/python3 stubs/mongod.py PORT
import datetime
import socketserver
import struct
import sys
import threading

import bson
import mongomock
from bson.codec_options import CodecOptions
from bson.int64 import Int64
from bson.binary import UuidRepresentation

OP_REPLY, OP_QUERY, OP_MSG = 1, 2004, 2013
CODEC = CodecOptions(uuid_representation=UuidRepresentation.UNSPECIFIED)
DUPLICATE_KEY = 11000

client = mongomock.MongoClient()
engine = threading.Lock()
connections = iter(range(1, sys.maxsize))


def encode(document):
    return bson.encode(document, codec_options=CODEC)


def cstring(data, at):
    end = data.index(b'\0', at)
    return data[at:end].decode(), end + 1


def document_at(data, at):
    size = struct.unpack_from('<i', data, at)[0]
    return bson.decode(data[at:at + size], codec_options=CODEC), at + size


def cursor(db, name, documents):
    return {'cursor': {'firstBatch': list(documents), 'id': Int64(0), 'ns': f'{db}.{name}'}, 'ok': 1.0}


def hello(command):
    answer = {
        'ismaster': True,
        'isWritablePrimary': True,
        'maxBsonObjectSize': 16 * 1024 * 1024,
        'maxMessageSizeBytes': 48000000,
        'maxWriteBatchSize': 100000,
        'localTime': datetime.datetime.now(datetime.timezone.utc),
        'logicalSessionTimeoutMinutes': 30,
        'connectionId': next(connections),
        'minWireVersion': 0,
        'maxWireVersion': 21,
        'readOnly': False,
        'ok': 1.0,
    }
    if command.get('helloOk'):
        answer['helloOk'] = True
    return answer


def write_error(index, error):
    return {'index': index, 'code': getattr(error, 'code', None) or DUPLICATE_KEY, 'errmsg': str(error)}


def insert(collection, command):
    n, errors = 0, []
    for index, document in enumerate(command.get('documents', [])):
        try:
            collection.insert_one(document)
            n += 1
        except mongomock.DuplicateKeyError as error:
            errors.append(write_error(index, error))
            if command.get('ordered', True):
                break
    return written(n, errors)


def update(collection, command):
    n = modified = 0
    upserted, errors = [], []
    for index, each in enumerate(command.get('updates', [])):
        query, change, upsert = each.get('q', {}), each['u'], each.get('upsert', False)
        try:
            if any(key.startswith('$') for key in change):
                act = collection.update_many if each.get('multi') else collection.update_one
                result = act(query, change, upsert=upsert)
            else:
                result = collection.replace_one(query, change, upsert=upsert)
        except mongomock.DuplicateKeyError as error:
            errors.append(write_error(index, error))
            if command.get('ordered', True):
                break
            continue
        if result.upserted_id is not None:
            n += 1
            upserted.append({'index': index, '_id': result.upserted_id})
        else:
            n += result.matched_count
            modified += result.modified_count
    answer = written(n, errors)
    answer['nModified'] = modified
    if upserted:
        answer['upserted'] = upserted
    return answer


def delete(collection, command):
    n = 0
    for each in command.get('deletes', []):
        act = collection.delete_one if each.get('limit', 0) == 1 else collection.delete_many
        n += act(each.get('q', {})).deleted_count
    return written(n, [])


def written(n, errors):
    answer = {'n': n, 'ok': 1.0}
    if errors:
        answer['writeErrors'] = errors
    return answer


def find(collection, command):
    found = collection.find(command.get('filter') or {}, command.get('projection') or None)
    if command.get('sort'):
        found = found.sort(list(command['sort'].items()))
    if command.get('skip'):
        found = found.skip(command['skip'])
    if command.get('limit'):
        found = found.limit(abs(command['limit']))
    return cursor(collection.database.name, collection.name, found)


def aggregate(collection, command):
    return cursor(collection.database.name, collection.name, collection.aggregate(command.get('pipeline', [])))


def create_indexes(collection, command):
    before = len(collection.index_information())
    for index in command.get('indexes', []):
        options = {key: value for key, value in index.items() if key in ('name', 'unique', 'sparse')}
        collection.create_index(list(index['key'].items()), **options)
    return {
        'createdCollectionAutomatically': before == 0,
        'numIndexesBefore': max(before, 1),
        'numIndexesAfter': len(collection.index_information()),
        'ok': 1.0,
    }


def list_indexes(collection, command):
    indexes = [
        {'v': information.get('v', 2), 'key': dict(information['key']), 'name': name}
        for name, information in collection.index_information().items()
    ]
    return cursor(collection.database.name, collection.name, indexes)


ON_COLLECTION = {
    'insert': insert,
    'update': update,
    'delete': delete,
    'find': find,
    'aggregate': aggregate,
    'createIndexes': create_indexes,
    'listIndexes': list_indexes,
}


def run(command, db):
    name = next(iter(command))
    if name in ('hello', 'isMaster', 'ismaster'):
        return hello(command)
    if name in ('ping', 'endSessions'):
        return {'ok': 1.0}
    if name not in ON_COLLECTION:
        return {'ok': 0.0, 'errmsg': f"no such command: '{name}'", 'code': 59, 'codeName': 'CommandNotFound'}
    try:
        with engine:
            return ON_COLLECTION[name](client[db][command[name]], command)
    except Exception as error:  # the engine's refusal goes back as the command's failure
        return {'ok': 0.0, 'errmsg': f'{name}: {error}', 'code': getattr(error, 'code', None) or 2}


class Connection(socketserver.BaseRequestHandler):
    def handle(self):
        while True:
            header = self.read(16)
            if header is None:
                return
            length, request_id, _, opcode = struct.unpack('<iiii', header)
            body = self.read(length - 16)
            if body is None:
                return
            if opcode == OP_QUERY:
                self.reply_query(request_id, body)
            elif opcode == OP_MSG:
                self.reply_msg(request_id, body)
            else:
                return

    def read(self, size):
        data = b''
        while len(data) < size:
            chunk = self.request.recv(size - len(data))
            if not chunk:
                return None
            data += chunk
        return data

    def send(self, request_id, opcode, payload):
        self.request.sendall(struct.pack('<iiii', 16 + len(payload), 0, request_id, opcode) + payload)

    def reply_query(self, request_id, body):
        collection, at = cstring(body, 4)
        query, _ = document_at(body, at + 8)
        query = query.get('$query', query)
        answer = run(query, collection.split('.')[0])
        self.send(request_id, OP_REPLY, struct.pack('<iqii', 0, 0, 0, 1) + encode(answer))

    def reply_msg(self, request_id, body):
        flags = struct.unpack_from('<I', body, 0)[0]
        end = len(body) - (4 if flags & 1 else 0)
        at, command, sequences = 4, None, {}
        while at < end:
            kind = body[at]
            at += 1
            if kind == 0:
                command, at = document_at(body, at)
            else:
                size = struct.unpack_from('<i', body, at)[0]
                stop = at + size
                identifier, at = cstring(body, at + 4)
                documents = sequences.setdefault(identifier, [])
                while at < stop:
                    document, at = document_at(body, at)
                    documents.append(document)
        command.update(sequences)
        answer = run(command, command.get('$db', 'admin'))
        if not flags & 2:
            self.send(request_id, OP_MSG, struct.pack('<I', 0) + b'\0' + encode(answer))


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


if __name__ == '__main__':
    with Server(('127.0.0.1', int(sys.argv[1])), Connection) as server:
        print(f'listening on 127.0.0.1:{sys.argv[1]}', flush=True)
        server.serve_forever()
